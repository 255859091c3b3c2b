/*
 * Base for legacy utilities: it adds the event aggregator, logger, law info service and default
 * settings to the progress-reporting base. It also offers checks for configured paths and a helper
 * that builds multi-paragraph text.
 */
using ZalsaLix.Utilities.Common.BLL.Base;
using ZalsaLix.Utilities.Common.Interfaces;
using ZalsaLix.Utilities.Common.Properties;
using ZalsaLix.Utilities.Legacy.BLL.Interfaces;

using Prism.Events;

using System;

namespace ZalsaLix.Utilities.Legacy.BLL.Base
{
    public class LegacyUtilityBase : UtilityBase
    {
        protected readonly IEventAggregator _events;

        protected readonly ILoggingService _log;

        protected readonly ILawInfoService _lawInfo;

        protected readonly Settings _settings = Settings.Default;

        
        public LegacyUtilityBase(IProgressService progress,
            IEventAggregator events,
            ILoggingService logger,
            ILawInfoService lawInfo) : base(progress)
        {
            _events = events;
            _log = logger;

            _lawInfo = lawInfo;
        }

        
        protected bool IsDDPathProvided()
        {
            return (!string.IsNullOrWhiteSpace(_lawInfo.DataDictionaryPath));
        }


        protected bool ArePathsProvided()
        {
            // True only when both values are non-blank: the programs path from settings and the
            // data path from the law info service.
            return (!string.IsNullOrWhiteSpace(_settings.ProgramsPath) && !string.IsNullOrWhiteSpace(_lawInfo.DataPath));
        }


        /// <summary>
        /// Example: storage "A" and newText "B" give "A", two newlines, then "B". A blank storage
        /// gets no separator and just takes newText appended.
        /// </summary>
        protected void AddAsNewParagraph(ref string storage, string newText)
        {
            if (!string.IsNullOrWhiteSpace(storage))
            {
                storage = storage + Environment.NewLine + Environment.NewLine;
            }

            storage = storage + newText; 
        }
    }
}
