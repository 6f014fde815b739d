// Stand-in for nopCommerce's Nop.Data: repositories over SQLite through linq2db, table names,
// entity builders and FluentMigrator migrations.
using System.Linq.Expressions;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using FluentMigrator.Runner;
using LinqToDB;
using LinqToDB.Async;
using LinqToDB.Data;
using LinqToDB.Mapping;
using LinqToDB.DataProvider.SQLite;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;

namespace Nop.Data
{
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }
        Task<TEntity> GetByIdAsync(int? id);
        Task<IList<TEntity>> GetByIdsAsync(IList<int> ids);
        Task InsertAsync(TEntity entity, bool publishEvent = true);
        Task UpdateAsync(TEntity entity, bool publishEvent = true);
        Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true);
        Task DeleteAsync(TEntity entity, bool publishEvent = true);
        Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);
        Task TruncateAsync();
    }

    /// <summary>
    /// The database: one SQLite file, its linq2db mapping (built from the entities' simple properties and
    /// the table names of every INameCompatibility) and the FluentMigrator runner.
    /// </summary>
    public class NopDataSettings
    {
        public NopDataSettings(string connectionString, IEnumerable<Assembly> assemblies)
        {
            ConnectionString = connectionString;
            Assemblies = assemblies.Prepend(typeof(BaseEntity).Assembly).Distinct().ToList();
            var types = Assemblies.SelectMany(a => a.GetTypes()).ToList();
            // Only TableNames are read from each INameCompatibility; their ColumnName entries are
            // used neither in this mapping nor in TableFor, whereas nopCommerce renames columns by
            // them.
            TableNames = types.Where(t => typeof(INameCompatibility).IsAssignableFrom(t) && !t.IsAbstract)
                .SelectMany(t => ((INameCompatibility)Activator.CreateInstance(t)).TableNames)
                .ToDictionary(p => p.Key, p => p.Value);
            EntityBuilders = types.Where(t => !t.IsAbstract && t.BaseType is { IsGenericType: true } b
                    && b.GetGenericTypeDefinition() == typeof(NopEntityBuilder<>))
                .ToDictionary(t => t.BaseType.GetGenericArguments()[0]);
            var builder = new FluentMappingBuilder(MappingSchema);
            foreach (var entity in types.Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(BaseEntity))))
                typeof(NopDataSettings).GetMethod(nameof(MapEntity), BindingFlags.NonPublic | BindingFlags.Instance)
                    .MakeGenericMethod(entity).Invoke(this, [builder]);
            builder.Build();
        }

        public static NopDataSettings Current { get; set; }

        public string ConnectionString { get; }
        public IReadOnlyList<Assembly> Assemblies { get; }
        public Dictionary<Type, string> TableNames { get; }
        public Dictionary<Type, Type> EntityBuilders { get; }
        public MappingSchema MappingSchema { get; } = new();

        public string GetTableName(Type type) => TableNames.TryGetValue(type, out var name) ? name : type.Name;

        /// <summary>A column is every public read-write property of a simple type; enum wrappers are not columns.</summary>
        public static bool IsColumn(PropertyInfo property)
        {
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            return property.CanRead && property.CanWrite && !type.IsEnum
                && (type.IsPrimitive || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(Guid));
        }

        private void MapEntity<TEntity>(FluentMappingBuilder builder) where TEntity : BaseEntity
        {
            var entity = builder.Entity<TEntity>().HasTableName(GetTableName(typeof(TEntity)));
            entity.Property(e => e.Id).IsPrimaryKey().IsIdentity();
            foreach (var property in typeof(TEntity).GetProperties().Where(p => !IsColumn(p)))
            {
                var parameter = Expression.Parameter(typeof(TEntity));
                entity.Ignore(Expression.Lambda<Func<TEntity, object>>(
                    Expression.Convert(Expression.Property(parameter, property), typeof(object)), parameter));
            }
        }

        public DataConnection OpenConnection() =>
            new(new DataOptions().UseSQLite(ConnectionString, SQLiteProvider.Microsoft).UseMappingSchema(MappingSchema));

        /// <summary>Runs the migrations found in the given assemblies (by their NopMigration attribute).</summary>
        public void MigrateUp(params Assembly[] assemblies)
        {
            using var provider = CreateMigrationServices(assemblies);
            provider.GetRequiredService<IMigrationRunner>().MigrateUp();
        }

        /// <summary>Runs a migration's Down and forgets that it ran, so that the next MigrateUp runs it again.</summary>
        public void MigrateDown(Assembly assembly)
        {
            using var provider = CreateMigrationServices(assembly);
            var runner = provider.GetRequiredService<IMigrationRunner>();
            foreach (var info in runner.MigrationLoader.LoadMigrations().Values)
                runner.Down(info.Migration);
            using var connection = OpenConnection();
            foreach (var info in runner.MigrationLoader.LoadMigrations().Values)
                connection.Execute("DELETE FROM VersionInfo WHERE Version = @version", new DataParameter("version", info.Version));
        }

        private ServiceProvider CreateMigrationServices(params Assembly[] assemblies)
        {
            Current ??= this;
            return new ServiceCollection()
                .AddFluentMigratorCore()
                .ConfigureRunner(runner => runner.AddSQLite().WithGlobalConnectionString(ConnectionString)
                    .ScanIn(assemblies).For.Migrations())
                .BuildServiceProvider(false);
        }
    }

    /// <summary>Repository of one entity over the scoped linq2db context.</summary>
    public class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        private readonly NopDataSettings _settings;

        public EntityRepository(NopDataSettings settings) => _settings = settings;

        private DataContext _context;

        private DataContext Context => _context ??= new DataContext(
            new DataOptions().UseSQLite(_settings.ConnectionString, SQLiteProvider.Microsoft).UseMappingSchema(_settings.MappingSchema));

        public IQueryable<TEntity> Table => Context.GetTable<TEntity>();

        public async Task<TEntity> GetByIdAsync(int? id) =>
            id is > 0 ? await Table.FirstOrDefaultAsync(e => e.Id == id.Value) : null;

        public async Task<IList<TEntity>> GetByIdsAsync(IList<int> ids)
        {
            var list = await Table.Where(e => ids.Contains(e.Id)).ToListAsync();
            return ids.Select(id => list.FirstOrDefault(e => e.Id == id)).Where(e => e != null).ToList();
        }

        /// <summary>
        /// publishEvent is ignored by this and the other write methods that take it, so no entity
        /// events are raised; nopCommerce's repository publishes inserted, updated and deleted
        /// events when it is true.
        /// </summary>
        public async Task InsertAsync(TEntity entity, bool publishEvent = true)
        {
            using var connection = _settings.OpenConnection();
            entity.Id = await connection.InsertWithInt32IdentityAsync(entity);
        }

        public async Task UpdateAsync(TEntity entity, bool publishEvent = true)
        {
            using var connection = _settings.OpenConnection();
            await connection.UpdateAsync(entity);
        }

        public async Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true)
        {
            using var connection = _settings.OpenConnection();
            foreach (var entity in entities)
                await connection.UpdateAsync(entity);
        }

        /// <summary>
        /// Removes the row outright; nopCommerce's repository instead sets Deleted and updates the
        /// row when the entity implements ISoftDeletedEntity.
        /// </summary>
        public async Task DeleteAsync(TEntity entity, bool publishEvent = true)
        {
            using var connection = _settings.OpenConnection();
            await connection.DeleteAsync(entity);
        }

        public async Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate)
        {
            using var connection = _settings.OpenConnection();
            return await connection.GetTable<TEntity>().Where(predicate).DeleteAsync();
        }

        public async Task TruncateAsync()
        {
            using var connection = _settings.OpenConnection();
            await connection.GetTable<TEntity>().DeleteAsync();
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

namespace Nop.Data.Mapping.Builders
{
    public abstract class NopEntityBuilder<TEntity> where TEntity : BaseEntity
    {
        public abstract void MapEntity(CreateTableExpressionBuilder table);
    }
}

namespace Nop.Data.Migrations
{
    public enum MigrationProcessType { NoMatter, Installation, Update }

    public class NopMigrationAttribute : MigrationAttribute
    {
        /// <summary>
        /// targetMigrationProcess is dropped, so MigrateUp runs every migration it finds whatever
        /// its process type; nopCommerce keeps it on the attribute so that installation and update
        /// migrations can be told apart.
        /// </summary>
        public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess)
            : base(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", null).Ticks, description)
        {
        }
    }
}

namespace Nop.Data.Extensions
{
    public static class FluentMigratorExtensions
    {
        /// <summary>
        /// Creates the entity's table: the Id key, what its NopEntityBuilder maps, then a column for every other simple property.
        /// </summary>
        public static void TableFor<TEntity>(this ICreateExpressionRoot create) where TEntity : BaseEntity
        {
            var settings = NopDataSettings.Current;
            var table = (CreateTableExpressionBuilder)create.Table(settings.GetTableName(typeof(TEntity)));
            table.WithColumn(nameof(BaseEntity.Id)).AsInt32().PrimaryKey().Identity();
            if (settings.EntityBuilders.TryGetValue(typeof(TEntity), out var builderType))
                ((NopEntityBuilder<TEntity>)Activator.CreateInstance(builderType)).MapEntity(table);

            foreach (var property in typeof(TEntity).GetProperties().Where(NopDataSettings.IsColumn))
            {
                if (table.Expression.Columns.Any(c => c.Name == property.Name))
                    continue;
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                var column = table.WithColumn(property.Name);
                var typed = type == typeof(int) ? column.AsInt32()
                    : type == typeof(long) ? column.AsInt64()
                    : type == typeof(bool) ? column.AsBoolean()
                    : type == typeof(decimal) ? column.AsDecimal(18, 4)
                    : type == typeof(DateTime) ? column.AsDateTime2()
                    : type == typeof(Guid) ? column.AsGuid()
                    : type == typeof(double) ? column.AsDouble()
                    : column.AsString(int.MaxValue);
                if (type != property.PropertyType || type == typeof(string))
                    typed.Nullable();
                else
                    typed.NotNullable();
            }
        }
    }
}

namespace System.Linq
{
    /// <summary>Async query helpers over the linq2db IQueryable.</summary>
    public static class NopQueryableExtensions
    {
        public static Task<List<T>> ToListAsync<T>(this IQueryable<T> source) => AsyncExtensions.ToListAsync(source);

        public static Task<T> FirstOrDefaultAsync<T>(this IQueryable<T> source) => AsyncExtensions.FirstOrDefaultAsync(source);

        public static Task<T> FirstOrDefaultAsync<T>(this IQueryable<T> source, Expressions.Expression<Func<T, bool>> predicate) =>
            AsyncExtensions.FirstOrDefaultAsync(source, predicate);

        public static Task<bool> AnyAsync<T>(this IQueryable<T> source, Expressions.Expression<Func<T, bool>> predicate) =>
            AsyncExtensions.AnyAsync(source, predicate);

        public static Task<int> CountAsync<T>(this IQueryable<T> source, Expressions.Expression<Func<T, bool>> predicate) =>
            AsyncExtensions.CountAsync(source, predicate);

        /// <summary>
        /// For example, 25 rows with pageIndex 2 and pageSize 10 skip 20 and return 5 items with
        /// TotalCount 25. nopCommerce first raises pageSize to at least 1, while here a pageSize of
        /// 0 gives an empty page.
        /// </summary>
        public static async Task<IPagedList<T>> ToPagedListAsync<T>(this IQueryable<T> source, int pageIndex, int pageSize)
        {
            var count = await AsyncExtensions.CountAsync(source);
            var items = await AsyncExtensions.ToListAsync(source.Skip(pageIndex * pageSize).Take(pageSize));
            return new PagedList<T>(items, pageIndex, pageSize, count);
        }
    }
}
