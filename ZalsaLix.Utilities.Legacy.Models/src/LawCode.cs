/*
 * Holds one code row: its type, the code and a description, all set together by the single
 * constructor.
 */
using Common = ZalsaLix.Utilities.Common;

namespace ZalsaLix.Utilities.Legacy.Models
{
  public class LawCode
  {
    public LawCode(string codeType, string code, string description)
    {
      CodeType = codeType;
      Code = code;
      Description = description;
    }

    public string CodeType { get; set; }
    public string Code { get; set; }
    public string Description { get; set; }
  }
}
