/*
 * Runs as a long-lived logging operation that announces the application at startup and then keeps
 * reporting that it is alive. The constructor builds a banner from the calling assembly's
 * attributes and the operating system details. After the first publish, OnPublished starts a chain
 * of one-shot timers that republish a short instance line every fifteen minutes. When debug
 * logging is on, a second timer chain reports Statistics on the same period. Dispose stops both
 * timers, sets a shutdown message, reports statistics once more and then disposes the base.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using JetBrains.Annotations;
using VALSAFEN.Operations.WCF;
using VALSAFEN.SharedContext.Logging;

namespace VALSAFEN.Operations
{
    /// <summary> VALSAFEN.Operations.AppWorkingOperation </summary>
    public class AppWorkingOperation : Operation
    {
        /// <summary>
        /// Each new instance replaces the static Instance. GetCallingAssembly returns the assembly
        /// whose code called this constructor, so the banner describes that caller.
        /// </summary>
        public AppWorkingOperation(Func<ILog> log = null) : base("AppWorking", ReportLogModes.PublishAppWorking, LogLevel.Info, log, true)
        {
            Instance = this;

            Message = CreateAppInfo(Assembly.GetCallingAssembly());
        }

        private Timer _publishTimer;
        /// <summary>
        /// One lock object guards the lazy creation of both timers.
        /// </summary>
        private readonly object _publishTimerLocker = new object();
        private readonly Guid _instanceId = Guid.NewGuid();
        /// <summary>
        /// Shown in the banner and used as the delay between heartbeat publishes.
        /// </summary>
        private readonly TimeSpan _publishPeriod = TimeSpan.FromMinutes(15);
        
        //Statistics

        private Timer _reportStatisticsTimer;
        private readonly TimeSpan _reportStatisticsPeriod = TimeSpan.FromMinutes(15);

        [NotNull]
        public static AppWorkingOperation Instance { get; private set; }

        private string CreateAppInfo(Assembly assembly)
        {
            var text = new StringBuilder();

            text.AppendLine();
            text.AppendLine();

            // ReSharper disable LocalizableElement
            text.AppendLine(Tag + @"---------------------------------------");
            text.AppendFormat(Tag + @"Product Name            : {0}", GetAttribute<AssemblyTitleAttribute>(assembly, a => a.Title)).AppendLine();
            text.AppendFormat(Tag + @".NET Framework          : {0}", GetAttribute<TargetFrameworkAttribute>(assembly, a => a.FrameworkDisplayName)).AppendLine();
            text.AppendFormat(Tag + @"Location                : {0}", assembly.Location).AppendLine();
            text.AppendFormat(Tag + @"Full Name               : {0}", assembly.FullName).AppendLine();
            text.AppendFormat(Tag + @"Started                 : {0}", DateTimeOffset.Now).AppendLine();
            text.AppendFormat(Tag + @"Publish period          : {0}", _publishPeriod).AppendLine();
            text.AppendFormat(Tag + @"Instance ID             : {0}", _instanceId).AppendLine();
            text.AppendFormat(Tag + @"Client OS Version       : {0}", Environment.OSVersion.VersionString).AppendLine();
            text.AppendFormat(Tag + @"Client OS Platform      : {0}", Environment.OSVersion.Platform).AppendLine();
            text.AppendLine(Tag + @"---------------------------------------");
            // ReSharper restore LocalizableElement

            text.AppendLine();
            text.AppendLine();

            string message = text.ToString();

            return message;
        }

        /// <summary>
        /// Attributes are looked up without inheritance and only the first match is used; "Unknown"
        /// is returned when the assembly lacks the attribute.
        /// </summary>
        private string GetAttribute<T>(Assembly assembly, Func<T, string> assemblyFunc)where T: Attribute
        {
            T attr = (T) assembly.GetCustomAttributes(typeof (T), false).FirstOrDefault();

            return attr == null ? "Unknown" : assemblyFunc(attr);
        }

        private void OnPublish(object state)
        {
            Publish();

            // The timer fires once because its period is infinite, and it is re-armed only after
            // Publish returns, so heartbeats never overlap and each starts fifteen minutes after
            // the previous one finished.
            _publishTimer = new Timer(OnPublish, null, _publishPeriod, Timeout.InfiniteTimeSpan);
        }

        protected override void OnPublished()
        {
            base.OnPublished();

            //Publish app working
            if (_publishTimer == null)
                lock (_publishTimerLocker)
                    if (_publishTimer == null)
                    {
                        Message = $"----- Instance {_instanceId} -----";

                        _publishTimer = new Timer(OnPublish, null, TimeSpan.FromMilliseconds(1), Timeout.InfiniteTimeSpan);
                    }

            //Report statistics
            if (SharedLog.IsDebugEnabled)
                if (_reportStatisticsTimer == null)
                    lock (_publishTimerLocker)
                        if (_reportStatisticsTimer == null)
                            _reportStatisticsTimer = new Timer(ReportStatistics, null, _reportStatisticsPeriod, Timeout.InfiniteTimeSpan);
        }

        public override string GetOperationName()
        {
            return Tag;
        }

        private void ReportStatistics(object state)
        {
            Statistics.Report();

            // Re-armed the same way as the publish timer, so reports do not overlap.
            _reportStatisticsTimer = new Timer(ReportStatistics, null, _reportStatisticsPeriod, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Both timers are disposed here. Statistics are also reported one last time at shutdown.
        /// </summary>
        public override void Dispose()
        {
            if (_publishTimer != null)
                _publishTimer.Dispose();

            if (_reportStatisticsTimer != null)
                _reportStatisticsTimer.Dispose();

            // The shutdown text replaces Message before Statistics.Report and base.Dispose run.
            Message = $@"---------------------------------------
Product shutdown            : {Tag}
Instance ID                 : {_instanceId}";

            Statistics.Report();

            base.Dispose();

            _publishTimer = null;
        }
    }
}
