/*
 * Checks that IssueFound takes its header and display flags from its issue type, and that its
 * IsChecked setter ignores attempts to check an issue that is unfixable or already fixed.
 */
using System.Collections.Generic;
using Xunit;
using ZalsaLix.Utilities.Scan.Models;

namespace ZalsaLix.Utilities.Tests
{
    public class ScanModelsTests
    {
        [Fact]
        public void IssueFound_TakesHeaderAndFixabilityFromScanTests()
        {
            var issue = new IssueFound("3 duplicates", IssueType.DuplicateCodes, new List<object> { "A" });

            // The header comes from the issue type's entry, not from the description passed in.
            Assert.Equal("Duplicate codes were found in LawCodes", issue.Header);
            Assert.True(issue.Fixable);
            Assert.True(issue.ShowResults);
            Assert.False(issue.ShowSecondaryResults);

            var nulls = new IssueFound("nulls", IssueType.NullsFound);
            // NullsFound issues are expected to open the table viewer.
            Assert.True(nulls.ShowTableViewer);
        }

        [Fact]
        public void IssueFound_RefusesCheckingWhenUnfixableOrFixed()
        {
            var unfixable = new IssueFound("blank U_IDs", IssueType.BlankNameUIDs);
            unfixable.IsChecked = true;
            // BlankNameUIDs is unfixable, so setting IsChecked to true leaves it false.
            Assert.False(unfixable.IsChecked);

            var issue = new IssueFound("blank IDs", IssueType.BlankIDs);
            issue.IsChecked = true;
            Assert.True(issue.IsChecked);

            issue.Fixed = true;
            // Marking the issue fixed clears IsChecked, and later attempts to set it back to true
            // are ignored.
            Assert.False(issue.IsChecked);
            issue.IsChecked = true;
            Assert.False(issue.IsChecked);
        }

        [Fact]
        public void IssueFound_TypeWithoutTestInfoThrows()
        {
            var issue = new IssueFound();
            // The type's entry is looked up when IssueType is set, so a value with no entry throws
            // at assignment.
            Assert.Throws<KeyNotFoundException>(() => issue.IssueType = (IssueType)9999);
        }
    }
}
