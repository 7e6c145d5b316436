// Stand-in for the host's Nop.Data layer, written from the plug-in's calls: one SQLite database through linq2db,
// schema migrations through FluentMigrator.
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using FluentMigrator.Expressions;
using FluentMigrator.Runner;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.Mapping;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;

namespace Nop.Data
{
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }
        Task<TEntity> GetByIdAsync(int? id);
        Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null);
        Task<IPagedList<TEntity>> GetAllPagedAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null, int pageIndex = 0, int pageSize = int.MaxValue);
        Task InsertAsync(TEntity entity);
        Task UpdateAsync(TEntity entity);
        Task DeleteAsync(TEntity entity);
        Task DeleteAsync(IList<TEntity> entities);
    }

    public interface INopDataProvider
    {
        ITable<TEntity> GetTable<TEntity>() where TEntity : BaseEntity;
        TEntity InsertEntity<TEntity>(TEntity entity) where TEntity : BaseEntity;
        void UpdateEntity<TEntity>(TEntity entity) where TEntity : BaseEntity;
        void DeleteEntity<TEntity>(TEntity entity) where TEntity : BaseEntity;
    }

    /// <summary>
    /// The database settings read from configuration ("ConnectionStrings:Nop", a SQLite connection string).
    /// </summary>
    public class NopDataSettings
    {
        public NopDataSettings(string connectionString) => ConnectionString = connectionString;

        public string ConnectionString { get; }

        public DataOptions Options => new DataOptions()
            .UseConnectionString(ProviderName.SQLiteMS, ConnectionString)
            .UseMappingSchema(NopMappingSchema.Instance);
    }

    /// <summary>
    /// One linq2db connection per service scope.
    /// </summary>
    public class SqliteNopDataProvider : INopDataProvider, IDisposable
    {
        private readonly NopDataSettings _settings;
        private DataConnection _connection;

        public SqliteNopDataProvider(NopDataSettings settings) => _settings = settings;

        public DataConnection Connection => _connection ??= Open();

        /// <summary>
        /// With the WAL journal a commit need not wait for the disk (synchronous=NORMAL): the database stays consistent.
        /// </summary>
        private DataConnection Open()
        {
            var connection = new DataConnection(_settings.Options);
            connection.Execute("PRAGMA synchronous=NORMAL;");
            return connection;
        }

        public ITable<TEntity> GetTable<TEntity>() where TEntity : BaseEntity => Connection.GetTable<TEntity>();

        public TEntity InsertEntity<TEntity>(TEntity entity) where TEntity : BaseEntity
        {
            entity.Id = Connection.InsertWithInt32Identity(entity);
            return entity;
        }

        public void UpdateEntity<TEntity>(TEntity entity) where TEntity : BaseEntity => Connection.Update(entity);

        public void DeleteEntity<TEntity>(TEntity entity) where TEntity : BaseEntity => Connection.Delete(entity);

        /// <summary>
        /// Creates the host's own tables (the entities of this assembly) that do not exist yet.
        /// </summary>
        public void CreateHostTables()
        {
            Connection.Execute("PRAGMA journal_mode=WAL;");
            var create = typeof(SqliteNopDataProvider).GetMethod(nameof(CreateTable), BindingFlags.NonPublic | BindingFlags.Instance)!;
            foreach (var type in typeof(BaseEntity).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseEntity)) && !t.IsAbstract))
                create.MakeGenericMethod(type).Invoke(this, null);
        }

        private void CreateTable<TEntity>() => Connection.CreateTable<TEntity>(tableOptions: TableOptions.CheckExistence);

        public void Dispose() => _connection?.Dispose();
    }

    /// <summary>
    /// Unlike nopCommerce's repository, inserts, updates and deletes here publish no entity events.
    /// They run synchronously on the scope's connection and hand back tasks that are already
    /// complete.
    /// </summary>
    public class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        private readonly INopDataProvider _dataProvider;

        public EntityRepository(INopDataProvider dataProvider) => _dataProvider = dataProvider;

        public IQueryable<TEntity> Table => _dataProvider.GetTable<TEntity>();

        public Task<TEntity> GetByIdAsync(int? id) =>
            Task.FromResult(id is > 0 ? Table.FirstOrDefault(e => e.Id == id.Value) : null);

        public Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null) =>
            Task.FromResult<IList<TEntity>>((func?.Invoke(Table) ?? Table).ToList());

        public Task<IPagedList<TEntity>> GetAllPagedAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null, int pageIndex = 0, int pageSize = int.MaxValue)
        {
            var query = func?.Invoke(Table) ?? Table;
            var total = query.Count();
            var items = pageSize == int.MaxValue ? query.ToList() : query.Skip(pageIndex * pageSize).Take(pageSize).ToList();
            return Task.FromResult<IPagedList<TEntity>>(new PagedList<TEntity>(items, total));
        }

        public Task InsertAsync(TEntity entity)
        {
            _dataProvider.InsertEntity(entity);
            return Task.CompletedTask;
        }

        public Task UpdateAsync(TEntity entity)
        {
            _dataProvider.UpdateEntity(entity);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The row is removed even when the entity has a Deleted flag. nopCommerce's repository
        /// instead sets Deleted on a soft-deletable entity and updates it.
        /// </summary>
        public Task DeleteAsync(TEntity entity)
        {
            _dataProvider.DeleteEntity(entity);
            return Task.CompletedTask;
        }

        public Task DeleteAsync(IList<TEntity> entities)
        {
            foreach (var entity in entities)
                _dataProvider.DeleteEntity(entity);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Maps every entity to its table: an entity with a <see cref="NopEntityBuilder{TEntity}"/> gets the Id key and
    /// exactly the columns its builder declares; the host's own entities get all their properties.
    /// </summary>
    public static class NopMappingSchema
    {
        private static readonly Lazy<MappingSchema> _instance = new(Build);

        public static MappingSchema Instance => _instance.Value;

        private static MappingSchema Build()
        {
            var schema = new MappingSchema();
            var fluent = new FluentMappingBuilder(schema);
            var map = typeof(NopMappingSchema).GetMethod(nameof(MapEntity), BindingFlags.NonPublic | BindingFlags.Static)!;
            foreach (var type in TypeFinder.FindClassesOfType<BaseEntity>())
                map.MakeGenericMethod(type).Invoke(null, [fluent]);
            fluent.Build();
            return schema;
        }

        /// <summary>
        /// An entity that has a builder is mapped only for Id and the builder's columns; its other
        /// properties are marked as not columns, so they are neither read nor written. nopCommerce
        /// maps every public property and uses the builder only for extra column rules. An entity
        /// with no builder gets each writable property.
        /// </summary>
        private static void MapEntity<TEntity>(FluentMappingBuilder fluent)
        {
            var type = typeof(TEntity);
            var columns = NopEntityBuilders.GetColumns(type);
            var entity = fluent.Entity<TEntity>().HasTableName(NameCompatibilityManager.GetTableName(type));
            var property = typeof(EntityMappingBuilder<TEntity>).GetMethod(nameof(EntityMappingBuilder<TEntity>.Property))!;
            foreach (var info in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var parameter = Expression.Parameter(type);
                var lambda = Expression.Lambda(Expression.Property(parameter, info), parameter);
                dynamic builder = property.MakeGenericMethod(info.PropertyType).Invoke(entity, [lambda]);
                if (info.Name == nameof(BaseEntity.Id))
                    builder.IsPrimaryKey().IsIdentity();
                else if (!info.CanWrite || columns != null && !columns.Contains(info.Name))
                    builder.IsNotColumn();
                else
                    builder.HasColumnName(NameCompatibilityManager.GetColumnName(type, info.Name));
            }
        }
    }
}

namespace Nop.Data.Extensions
{
    public static class FluentMigratorExtensions
    {
        /// <summary>
        /// Creates the entity's table: the Id key and the columns of its entity builder.
        /// </summary>
        public static CreateTableExpressionBuilder TableFor<TEntity>(this ICreateExpressionRoot expressionRoot) where TEntity : BaseEntity
        {
            // Only Id and the builder's columns are created, and an entity with no builder gets Id
            // alone. nopCommerce's TableFor adds a column for each property by its type before it
            // applies the builder.
            var builder = (CreateTableExpressionBuilder)expressionRoot.Table(NameCompatibilityManager.GetTableName(typeof(TEntity)));
            builder.WithColumn(nameof(BaseEntity.Id)).AsInt32().PrimaryKey().Identity();
            NopEntityBuilders.Create(typeof(TEntity))?.MapEntity(builder);
            return builder;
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

    public static class NameCompatibilityManager
    {
        private static readonly Lazy<IList<INameCompatibility>> _compatibilities = new(() =>
            TypeFinder.FindClassesOfType<INameCompatibility>().Select(t => (INameCompatibility)Activator.CreateInstance(t)).ToList());

        public static string GetTableName(Type type) =>
            _compatibilities.Value.Select(c => c.TableNames.GetValueOrDefault(type)).FirstOrDefault(n => n != null) ?? type.Name;

        public static string GetColumnName(Type type, string propertyName) =>
            _compatibilities.Value.Select(c => c.ColumnName.GetValueOrDefault((type, propertyName))).FirstOrDefault(n => n != null) ?? propertyName;
    }
}

namespace Nop.Data.Mapping.Builders
{
    public interface IEntityBuilder
    {
        void MapEntity(CreateTableExpressionBuilder table);
    }

    /// <summary>
    /// Declares an entity's columns beside the Id key that the base adds.
    /// </summary>
    public abstract class NopEntityBuilder<TEntity> : IEntityBuilder where TEntity : BaseEntity
    {
        public abstract void MapEntity(CreateTableExpressionBuilder table);
    }

    public static class NopEntityBuilders
    {
        public static IEntityBuilder Create(Type entityType) =>
            TypeFinder.FindClassesOfType(typeof(NopEntityBuilder<>).MakeGenericType(entityType))
                .Select(t => (IEntityBuilder)Activator.CreateInstance(t)).FirstOrDefault();

        /// <summary>
        /// The Id and the columns the entity's builder declares, or null when it has no builder.
        /// </summary>
        public static ISet<string> GetColumns(Type entityType)
        {
            if (Create(entityType) is not { } builder)
                return null;

            var expression = new CreateTableExpression { TableName = entityType.Name };
            builder.MapEntity(new CreateTableExpressionBuilder(expression, null));
            return expression.Columns.Select(c => c.Name).Append(nameof(BaseEntity.Id)).ToHashSet();
        }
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

    /// <summary>
    /// A migration versioned by its date (yyyy/MM/dd HH:mm:ss) and run for one kind of process.
    /// </summary>
    public class NopMigrationAttribute : MigrationAttribute
    {
        /// <summary>
        /// Only the yyyy/MM/dd HH:mm:ss form parses here; any other text throws FormatException.
        /// nopCommerce's attribute accepts several date formats.
        /// </summary>
        public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess)
            : base(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture).Ticks, description)
        {
            TargetMigrationProcess = targetMigrationProcess;
        }

        public MigrationProcessType TargetMigrationProcess { get; }
    }

    /// <summary>
    /// A migration already applied to the database.
    /// </summary>
    public class MigrationVersionInfo : BaseEntity
    {
        public long Version { get; set; }
        public string Description { get; set; }
        public DateTime AppliedOnUtc { get; set; }
    }

    public interface IMigrationManager
    {
        void ApplyUpMigrations(Assembly assembly, MigrationProcessType migrationProcessType = MigrationProcessType.Installation, bool commitVersionOnly = false);
        void ApplyDownMigrations(Assembly assembly);
    }

    public class MigrationManager : IMigrationManager
    {
        private readonly NopDataSettings _dataSettings;
        private readonly IRepository<MigrationVersionInfo> _versionRepository;
        private readonly IServiceProvider _serviceProvider;

        public MigrationManager(NopDataSettings dataSettings, IRepository<MigrationVersionInfo> versionRepository, IServiceProvider serviceProvider)
        {
            _dataSettings = dataSettings;
            _versionRepository = versionRepository;
            _serviceProvider = serviceProvider;
        }

        private static List<(Type Type, NopMigrationAttribute Attribute)> FindMigrations(Assembly assembly) =>
            assembly.GetTypes()
                .Where(t => typeof(IMigration).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (Type: t, Attribute: t.GetCustomAttribute<NopMigrationAttribute>()))
                .Where(m => m.Attribute != null)
                .OrderBy(m => m.Attribute.Version)
                .ToList();

        /// <summary>
        /// Runs each migration through FluentMigrator's runner without a runner transaction: an immediate SQLite
        /// transaction would lock out the migrations that write through INopDataProvider's own connection.
        /// </summary>
        private void Run(IEnumerable<(Type Type, NopMigrationAttribute Attribute)> migrations, bool up, bool recordOnly = false)
        {
            using var runnerServices = new ServiceCollection()
                .AddFluentMigratorCore()
                .ConfigureRunner(runner => runner.AddSQLite().WithGlobalConnectionString(_dataSettings.ConnectionString))
                .BuildServiceProvider(false);
            using var scope = runnerServices.CreateScope();
            var migrationRunner = (MigrationRunner)scope.ServiceProvider.GetRequiredService<IMigrationRunner>();

            foreach (var (type, attribute) in migrations)
            {
                var migration = new FluentMigrator.Infrastructure.NonAttributedMigrationToMigrationInfoAdapter(
                    (IMigration)ActivatorUtilities.CreateInstance(_serviceProvider, type));
                if (up)
                {
                    if (!recordOnly)
                        migrationRunner.ApplyMigrationUp(migration, false);
                    _versionRepository.InsertAsync(new MigrationVersionInfo { Version = attribute.Version, Description = attribute.Description, AppliedOnUtc = DateTime.UtcNow })
                        .GetAwaiter().GetResult();
                }
                else
                {
                    migrationRunner.ApplyMigrationDown(migration, false);
                    _versionRepository.DeleteAsync(_versionRepository.Table.Where(v => v.Version == attribute.Version).ToList()).GetAwaiter().GetResult();
                }
            }
        }

        /// <summary>
        /// Runs, in date order, the assembly's migrations of that process type not applied yet, each once;
        /// with commitVersionOnly they are only recorded as applied.
        /// </summary>
        public void ApplyUpMigrations(Assembly assembly, MigrationProcessType migrationProcessType = MigrationProcessType.Installation, bool commitVersionOnly = false)
        {
            var migrations = FindMigrations(assembly)
                .Where(m => m.Attribute.TargetMigrationProcess == migrationProcessType || m.Attribute.TargetMigrationProcess == MigrationProcessType.NoMatter)
                .Where(m => !_versionRepository.Table.Any(v => v.Version == m.Attribute.Version))
                .ToList();
            Run(migrations, true, commitVersionOnly);
        }

        /// <summary>
        /// Runs Down, newest first, for the assembly's applied migrations and forgets them, so a later install runs
        /// them again.
        /// </summary>
        public void ApplyDownMigrations(Assembly assembly) =>
            Run(FindMigrations(assembly).Where(m => _versionRepository.Table.Any(v => v.Version == m.Attribute.Version)).Reverse(), false);
    }
}
