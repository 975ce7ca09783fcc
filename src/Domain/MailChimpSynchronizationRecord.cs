using Nop.Core;

namespace MelveVo.Plugin.Misc.MailChimp.Domain
{
    public class MailChimpSynchronizationRecord : BaseEntity
    {
        public int EntityTypeId { get; set; }

        public int EntityId { get; set; }

        public int OperationTypeId { get; set; }

        public string Email { get; set; }
        public int ProductId { get; set; }

        public EntityType EntityType
        {
            get => (EntityType)EntityTypeId;
            set => EntityTypeId = (int)value;
        }

        public OperationType OperationType
        {
            get => (OperationType)OperationTypeId;
            set => OperationTypeId = (int)value;
        }
    }

}
