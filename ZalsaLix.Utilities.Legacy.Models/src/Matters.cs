/*
 * Describes a matter by name, number, case code, attorney and UID, and extends it for AM matters
 * with a client number and two timekeepers. DisplayName attributes give readable captions for the
 * properties wherever the component model reads them.
 */
using System.ComponentModel;

namespace ZalsaLix.Utilities.Legacy.Models
{
  public class Matter
  {
    public Matter(string name, string caseNum, string caseCode, string attorney, string uid)
    {
      MatterName = name;
      CaseNum = caseNum;
      CaseCode = caseCode;
      Attorney = attorney;
      UID = uid;
    }

    [DisplayName("Matter Name")]
    public string MatterName { get; set; }
    [DisplayName("Matter Number")]
    public string CaseNum { get; set; }
    [DisplayName("Case Code")]
    public string CaseCode { get; set; }
    public string Attorney { get; set; }
    [DisplayName("U_ID")]
    public string UID { get; set; }
  }
  public class AMMatter : Matter
  {
    /// <summary>
    /// The base fields go to the Matter constructor first. Here clientNum sits between caseCode and
    /// attorney, so positional callers must not copy the base order.
    /// </summary>
    public AMMatter(string name, string caseNum, string caseCode, string clientNum, string attorney, string assignedTimekeeper, string originatingTimekeeper, string uid)
      : base(name, caseNum, caseCode, attorney, uid)
    {
      ClientNum = clientNum;
      AssignedTimekeeper = assignedTimekeeper;
      OriginatingTimekeeper = originatingTimekeeper;
    }

    [DisplayName("Client Number")]
    public string ClientNum { get; set; }
    [DisplayName("Assigned Timekeeper")]
    public string AssignedTimekeeper { get; set; }
    [DisplayName("Originating Timekeeper")]
    public string OriginatingTimekeeper { get; set; }
  }
}
