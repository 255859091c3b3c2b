/*
 * Names a table and flags whether it is an accounting table, with both values coming from the
 * constructor.
 */
using Common = ZalsaLix.Utilities.Common;

namespace ZalsaLix.Utilities.Legacy.Models
{
  public class LegacyTable
  {
    public LegacyTable(string tableName, bool isAccountingTable)
    {
      Name = tableName;
      IsAccountingTable = isAccountingTable;
    }

    public string Name { get; set; }
    public bool IsAccountingTable { get; set; }
  }
}
