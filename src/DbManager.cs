using Common.Model;
using DbManager.Interfaces;
using System.Data.Entity;

namespace DbManager
{
    public static class DbManager
    {
        // Hands out the class of this assembly that implements T.
        public static void Instance<T>(out T instance)
        {
            var type = typeof(DbManager).Assembly.GetTypes().First(t => !t.IsAbstract && typeof(T).IsAssignableFrom(t));
            instance = (T)Activator.CreateInstance(type);
        }
    }
}

namespace DbManager.Interfaces
{
    public interface IDbServerConfig
    {
        ServerConfigModel GetServerConfig();
    }
}

namespace DbManager.DbOperatons
{
    public class DbServerConfig : IDbServerConfig
    {
        public ServerConfigModel GetServerConfig() => new ServerConfigModel();
    }
}

namespace DbManager.Model
{
    public class DatabaseEntities : DbContext
    {
        public DatabaseEntities(bool lazyLoading, int commandTimeout) : base("name=DatabaseEntities")
        {
            Configuration.LazyLoadingEnabled = lazyLoading;
            Database.CommandTimeout = commandTimeout;
        }
    }
}
