using Common.Enum;
using System.Configuration;
using System.Text.Json;

namespace Common.Enum
{
    public enum Functions { File }
    public enum MsgType { ServerAll }
    public enum MsgSubType { ServerConfigModel }
}

namespace Common.Model
{
    public class MsgModels
    {
        public MsgSubType SubType { get; set; }
        public string Model { get; set; }

        public bool CheckTypes(MsgSubType subType) => SubType == subType;

        public bool TryGetModel<T>(out T model)
        {
            model = default;
            try
            {
                model = JsonSerializer.Deserialize<T>(Model ?? "");
            }
            catch (JsonException)
            {
            }
            return model != null;
        }
    }

    public class ServerConfigModel
    {
    }
}

namespace Common.GlobalProperties
{
    public class GlobalServerProperty
    {
        private static readonly GlobalServerProperty _instance = new();

        public static GlobalServerProperty Instance() => _instance;

        public string ServerBasePath { get; set; } = AppContext.BaseDirectory;
        public string ServerAddress { get; set; } = ConfigurationManager.AppSettings["ServerAddress"];
    }
}

namespace Common.Helper
{
    public static class Logger
    {
        public static void Error(Exception ex) => Console.Error.WriteLine(ex);
    }
}
