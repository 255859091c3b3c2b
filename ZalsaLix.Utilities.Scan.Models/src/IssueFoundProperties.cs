/*
 * Display data for one issue kind, held in ScanTests.TestInfo: test name, header sentence,
 * fixability and table-viewer flag; the constructor overwrites Fixable's initializer.
 */
namespace ZalsaLix.Utilities.Scan.Models
{
    public class IssueFoundProperties
    {
        public bool Fixable { get; set; } = true;

        public IssueFoundProperties(string testName, string header, bool fixable = true, bool showTableViewer = false)
        {
            TestName = testName;
            Header = header;
            Fixable = fixable;
            ShowTableViewer = showTableViewer;
        }
        public string TestName { get; set; }
        public string Header { get; set; }
        public bool ShowTableViewer { get; set; }
    }
}
