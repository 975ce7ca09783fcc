using FluentMigrator;
using Nop.Data.Extensions;
using Nop.Data.Migrations;
using MelveVo.Plugin.Misc.MailChimp.Domain;

namespace MelveVo.Plugin.Misc.MailChimp.Data.Migrations;

/// <summary>
/// Represents base plugin schema
/// </summary>
[NopMigration("2026/08/25 10:47:13:6283951", "MelveVo.MailChimp base schema", MigrationProcessType.NoMatter)]
public class SchemaMigration : Migration
{
    #region Fields

    private const string _tableName = "ZENDATRA_MailChimpSynchronizationRecord";

    #endregion

    #region Methods

    /// <summary>
    /// Collect the UP migration expressions
    /// </summary>
    public override void Up()
    {
        if (Schema.Table(_tableName).Exists())
            return;

        Create.TableFor<MailChimpSynchronizationRecord>();

        Create.Index("IX_ZENDATRA_MCSynchronizationRecord_EntityId")
            .OnTable(_tableName)
                .OnColumn(nameof(MailChimpSynchronizationRecord.EntityId)).Ascending()
                .OnColumn(nameof(MailChimpSynchronizationRecord.EntityTypeId)).Ascending();

        Create.Index("IX_ZENDATRA_MCSynchronizationRecord_Type")
            .OnTable(_tableName)
                .OnColumn(nameof(MailChimpSynchronizationRecord.EntityTypeId)).Ascending()
                .OnColumn(nameof(MailChimpSynchronizationRecord.OperationTypeId)).Ascending();
    }

    /// <summary>
    /// Collect the DOWN migration expressions
    /// </summary>
    public override void Down()
    {
        if (Schema.Table(_tableName).Exists())
            Delete.Table(_tableName);
    }

    #endregion
}
