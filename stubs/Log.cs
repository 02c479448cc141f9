// Stand-in for SolarWinds.Logging.Log, its maker's, on log4net.
using log4net;

namespace SolarWinds.Logging;

public class Log
{
    readonly ILog _Log = LogManager.GetLogger(typeof(Log));

    public static void Configure(string file) => log4net.Config.XmlConfigurator.Configure(new FileInfo(file));

    public void Info(string message) => _Log.Info(message);

    public void Warn(string message) => _Log.Warn(message);
}
