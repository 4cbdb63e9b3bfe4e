/*
 * Configures log4net in code: the root logger writes to a size-rolled file and to an in-memory
 * appender, at the level the caller passes.
 */
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using log4net;
using log4net.Core;
using System.IO;

namespace VelvaBex
{
    class Logging
    {
        public static void Configure(Level level)
        {
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
            PatternLayout patternLayout = new PatternLayout();
            patternLayout.ConversionPattern = "%date [%thread] %-5level %logger - %message%newline";
            patternLayout.ActivateOptions();

            RollingFileAppender roller = new RollingFileAppender();
            // AppendToFile is false, so the log starts fresh on each run. At 50MB the file rolls
            // over, and at most two older files are kept beside the fixed name.
            roller.AppendToFile = false;
            roller.File = @"c:\logs\tw_ns.txt";
            roller.Layout = patternLayout;
            roller.MaxSizeRollBackups = 2;
            roller.MaximumFileSize = "50MB";
            roller.RollingStyle = RollingFileAppender.RollingMode.Size;
            roller.StaticLogFileName = true;
            roller.ActivateOptions();
            hierarchy.Root.AddAppender(roller);

            MemoryAppender memory = new MemoryAppender();
            memory.ActivateOptions();
            hierarchy.Root.AddAppender(memory);

            // The level is set last, after both appenders are attached to the root.
            hierarchy.Root.Level = level;
            hierarchy.Configured = true;
        }
    }
}
