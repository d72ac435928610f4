/*
 * Sends log lines from the shared ZaltefenWPFObjects logging base into Zaltefen.Logger under the
 * tag "DT". Log calls reach this class only after AttachCommonLoggingInstance has put an instance
 * into the base's static LoggingInstance.
 */
namespace Ditto
{
    public class DittoCommonLogger : ZaltefenWPFObjects.ZaltefenCommonLogger
    {
        public static void AttachCommonLoggingInstance()
        {
            ZaltefenWPFObjects.ZaltefenCommonLogger.LoggingInstance = new DittoCommonLogger();
        }

        public override void Log(string logline, ZaltefenCommonLoggingLevel level)
        {
            switch (level)
            {
                case ZaltefenCommonLoggingLevel.Debug:
                    Zaltefen.Logger.D("DT", logline);
                    break;
                case ZaltefenCommonLoggingLevel.Verbose:
                    Zaltefen.Logger.V("DT", logline);
                    break;
                // Every level other than Debug and Verbose is written at info level.
                default:
                    Zaltefen.Logger.I("DT", logline);
                    break;
            }
        }
    }
}
