// Stand-in for the host program's data layer (Nop.Data…): repositories over SQLite with linq2db, migrations with FluentMigrator.
using System.Linq.Expressions;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using LinqToDB;
using LinqToDB.Async;
using LinqToDB.Data;
using LinqToDB.Mapping;
using Nop.Core;

namespace Nop.Data
{
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }
        Task InsertAsync(TEntity entity, bool publishEvent = true);
        Task InsertAsync(IList<TEntity> entities, bool publishEvent = true);
        Task UpdateAsync(TEntity entity, bool publishEvent = true);
        Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true);
        Task DeleteAsync(TEntity entity, bool publishEvent = true);
        Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);
    }

    public class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        private readonly DataConnection _dataConnection;

        public EntityRepository(DataConnection dataConnection)
        {
            _dataConnection = dataConnection;
        }

        public IQueryable<TEntity> Table => _dataConnection.GetTable<TEntity>();

        /// <summary>
        /// publishEvent is ignored in this stub, while the host's repository publishes an entity
        /// event when it is true.
        /// </summary>
        public async Task InsertAsync(TEntity entity, bool publishEvent = true) =>
            entity.Id = await _dataConnection.InsertWithInt32IdentityAsync(entity);

        public async Task InsertAsync(IList<TEntity> entities, bool publishEvent = true)
        {
            foreach (var entity in entities)
                await InsertAsync(entity);
        }

        public Task UpdateAsync(TEntity entity, bool publishEvent = true) => _dataConnection.UpdateAsync(entity);

        public async Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true)
        {
            foreach (var entity in entities)
                await UpdateAsync(entity);
        }

        /// <summary>
        /// Always removes the row here, even for entities with a Deleted flag, while the host sets
        /// Deleted and updates soft-deleted entities instead.
        /// </summary>
        public Task DeleteAsync(TEntity entity, bool publishEvent = true) => _dataConnection.DeleteAsync(entity);

        public Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate) => Table.Where(predicate).DeleteAsync();
    }

    public static class AsyncIQueryableExtensions
    {
        public static Task<List<T>> ToListAsync<T>(this IQueryable<T> source) => AsyncExtensions.ToListAsync(source);

        public static Task<T> FirstOrDefaultAsync<T>(this IQueryable<T> source) => AsyncExtensions.FirstOrDefaultAsync(source);

        public static Task<bool> AnyAsync<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate) => AsyncExtensions.AnyAsync(source, predicate);
    }

    /// <summary>How entities map to tables: one column per simple-typed property, Id the identity key</summary>
    public static class NopData
    {
        private static readonly HashSet<Type> _mapped = [];

        public static MappingSchema MappingSchema { get; } = new();

        /// <summary>Table names from the loaded INameCompatibility classes; the host fills it</summary>
        public static Dictionary<Type, string> TableNames { get; } = [];

        public static string TableName(Type type) => TableNames.GetValueOrDefault(type, type.Name);

        public static bool IsColumn(PropertyInfo property)
        {
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            return property.CanWrite && !type.IsEnum && (type.IsPrimitive || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime));
        }

        /// <summary>Maps the entity; the host maps them all before the first connection</summary>
        public static void Map<TEntity>() where TEntity : BaseEntity
        {
            lock (_mapped)
            {
                if (!_mapped.Add(typeof(TEntity)))
                    return;

                var builder = new FluentMappingBuilder(MappingSchema);
                var entity = builder.Entity<TEntity>().HasTableName(TableName(typeof(TEntity)))
                    .HasPrimaryKey(e => e.Id).HasIdentity(e => e.Id);
                foreach (var property in typeof(TEntity).GetProperties().Where(p => !IsColumn(p)))
                {
                    var parameter = Expression.Parameter(typeof(TEntity));
                    entity.Ignore(Expression.Lambda<Func<TEntity, object>>(Expression.Convert(Expression.Property(parameter, property), typeof(object)), parameter));
                }
                builder.Build();
            }
        }
    }
}

namespace Nop.Data.Mapping
{
    public interface INameCompatibility
    {
        Dictionary<Type, string> TableNames { get; }
        Dictionary<(Type, string), string> ColumnName { get; }
    }
}

namespace Nop.Data.Migrations
{
    public enum MigrationProcessType
    {
        NoMatter,
        Installation,
        Update
    }

    public class NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess)
        : MigrationAttribute(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", null).Ticks, description)
    {
        public MigrationProcessType TargetMigrationProcess { get; } = targetMigrationProcess;
    }
}

namespace Nop.Data.Extensions
{
    public static class FluentMigratorExtensions
    {
        /// <summary>Creates the entity's table: Id identity, then a column for each simple-typed property</summary>
        public static ICreateTableWithColumnSyntax TableFor<TEntity>(this ICreateExpressionRoot expressionRoot) where TEntity : BaseEntity
        {
            var table = expressionRoot.Table(NopData.TableName(typeof(TEntity)));
            table.WithColumn(nameof(BaseEntity.Id)).AsInt32().PrimaryKey().Identity();
            foreach (var property in typeof(TEntity).GetProperties().Where(p => p.Name != nameof(BaseEntity.Id) && NopData.IsColumn(p)))
            {
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                // Columns take the property name here, while the host also renames them through
                // INameCompatibility.ColumnName.
                var column = table.WithColumn(property.Name)
                    .AsCustom(type == typeof(string) ? "TEXT" : type == typeof(decimal) ? "NUMERIC" : type == typeof(DateTime) ? "DATETIME" : "INTEGER");
                if (type != property.PropertyType || type == typeof(string))
                    column.Nullable();
                else
                    column.NotNullable();
            }

            return table;
        }
    }
}
