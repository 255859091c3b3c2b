/*
 * Unit tests for shared pieces: the message-box event args when running silently, the WindowsUser
 * validation and activity rules, and cancelling a UtilityBase subclass through ProgressService and
 * the event aggregator. Globals is static and shared across tests, so the test that sets it puts
 * the defaults back in a finally block.
 */
using System;
using System.Linq;
using System.Threading;
using Prism.Events;
using Xunit;
using ZalsaLix.Utilities.Common;
using ZalsaLix.Utilities.Common.BLL.Base;
using ZalsaLix.Utilities.Common.Events;
using ZalsaLix.Utilities.Common.Interfaces;
using ZalsaLix.Utilities.Common.Models;
using ZalsaLix.Utilities.Common.Services;

namespace ZalsaLix.Utilities.Tests
{
    public class CommonTests
    {
        [Fact]
        public void ShowMsgBox_SilentRunPresetsTheDefaultAnswer()
        {
            // With the stub aggregator, the default PublisherThread option runs the handler
            // synchronously, so seen is filled by the time Publish returns.
            var events = new EventAggregator();
            ShowMsgBoxEventArgs seen = null;
            events.GetEvent<ShowMsgBox>().Subscribe(e => seen = e);

            try
            {
                Globals.Silent = true;
                Globals.DefaultResult = true;
                events.GetEvent<ShowMsgBox>().Publish(new ShowMsgBoxEventArgs("Proceed?", "Merge", MessageIcon.Warning, MessageButtons.YesNo));
                // Nobody answers the box, yet Answer is expected to be set already from
                // DefaultResult because Silent is on, while the requested buttons pass through
                // unchanged.
                Assert.True(seen.Answer);
                Assert.Equal(MessageButtons.YesNo, seen.Buttons);

                // The exception overload is expected to take the same silent preset.
                Assert.True(new ShowMsgBoxEventArgs("Failed", new Exception(), "Merge", 7008).Answer);

                Globals.Silent = false;
                // With Silent off, Answer stays null until something answers it.
                Assert.Null(new ShowMsgBoxEventArgs("Proceed?", "Merge").Answer);
            }
            finally
            {
                Globals.Silent = false;
                Globals.DefaultResult = null;
            }
        }

        [Fact]
        public void WindowsUser_AbacusUserIDNeedsTwoCharactersAndNullIsValid()
        {
            var user = new WindowsUser("CORP", "jdoe", "S-1-5-21-1-2-3-1001", @"C:\Users\jdoe");

            user.AbacusUserID = "A";
            Assert.True(user.HasErrors);
            Assert.Equal("Length must be 2 or more", user.GetErrors(nameof(WindowsUser.AbacusUserID)).Cast<string>().Single());

            user.AbacusUserID = "AB";
            Assert.False(user.HasErrors);

            // An empty string counts as length 0 and fails the two-character rule, while null
            // clears the error.
            user.AbacusUserID = "";
            Assert.True(user.HasErrors);
            user.AbacusUserID = null;
            Assert.False(user.HasErrors);
            Assert.Equal(@"CORP\jdoe", user.DomainAndUser);
        }

        [Fact]
        public void WindowsUser_IsActiveOnlyForAbacusUsersOutsideTheExcludedDomain()
        {
            const string otherDomain = "S-1-5-21-111111111-2222222222-333333333-1001";
            const string excludedDomain = "S-1-5-21-818794158-3081965537-333553290-1001";

            // IsActive needs usesAbacus and a SID other than the excluded one, so a null SID
            // without usesAbacus gives false.
            Assert.False(new WindowsUser("D", "u", null, "p").IsActive);
            Assert.True(new WindowsUser("D", "u", otherDomain, "p", usesAbacus: true).IsActive);
            Assert.False(new WindowsUser("D", "u", excludedDomain, "p", usesAbacus: true).IsActive);
        }

        /// <summary>
        /// Counts loop iterations and checks for cancellation before each increment, so Steps shows
        /// exactly how many steps ran before a cancel.
        /// </summary>
        private class CountingUtility : UtilityBase
        {
            public CountingUtility(IProgressService progress) : base(progress)
            {
            }

            public int Steps { get; private set; }

            public void Run(int steps)
            {
                for (var i = 0; i < steps; i++)
                {
                    ThrowIfCancellationRequested();
                    Steps++;
                }
            }
        }

        [Fact]
        public void Cancellation_RequestedThroughTheEventStopsTheUtility()
        {
            var events = new EventAggregator();
            var progress = new ProgressService(events);
            var utility = new CountingUtility(progress);

            utility.Run(3);
            Assert.Equal(3, utility.Steps);

            // Publishing on the aggregator that the ProgressService was built with is expected to
            // cancel its CancellationSource.
            events.GetEvent<NotifyCancellationRequested>().Publish();

            Assert.True(progress.CancellationSource.IsCancellationRequested);
            Assert.Throws<OperationCanceledException>(() => utility.Run(1));
            // The check throws before Steps++, so the count stays at 3.
            Assert.Equal(3, utility.Steps);

            // With no source left, the check lets Run go on, which takes Steps to 4.
            progress.CancellationSource = null;
            utility.Run(1);
            Assert.Equal(4, utility.Steps);
        }
    }
}
