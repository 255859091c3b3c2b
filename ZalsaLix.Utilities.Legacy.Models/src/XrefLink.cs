/*
 * Holds one cross-reference row with an ID, case number, type, matter name, a last-and-first name
 * and three UIDs. Two subclasses add columns from another source so that rows can be shown side by
 * side. Each subclass passes its first eight arguments to the base constructor unchanged.
 */
using System;

namespace ZalsaLix.Utilities.Legacy.Models
{
  public class XrefLink
  {
    /// <summary>
    /// All eight values are stored as given: uid goes to U_ID, nameUid to NameU_ID and matterUid to
    /// MatterU_ID.
    /// </summary>
    public XrefLink(string id, string caseNum, string type, string matterName,
      string lastAndFirst, string uid, string nameUid, string matterUid)
      {
        ID = id;
        CaseNum = caseNum;
        Type = type;
        MatterName = matterName;
        LastAndFirst = lastAndFirst;
        U_ID = uid;
        NameU_ID = nameUid;
        MatterU_ID = matterUid;
      }

    /// <summary>
    /// Every caption except the three UID ones starts with "Xref:", which keeps the base columns
    /// apart from the "Names:" and "Matter:" columns that the subclasses add.
    /// </summary>
    [System.ComponentModel.DisplayName("Xref: ID")]
    public string ID { get; set; }
    [System.ComponentModel.DisplayName("Xref: Case Number")]
    public string CaseNum { get; set; }
    [System.ComponentModel.DisplayName("Xref: Type")]
    public string Type { get; set; }
    [System.ComponentModel.DisplayName("Xref: Matter")]
    public string MatterName { get; set; }
    [System.ComponentModel.DisplayName("Xref: Name")]
    public string LastAndFirst { get; set; }
    [System.ComponentModel.DisplayName("U_ID")]
    public string U_ID { get; set; }
    [System.ComponentModel.DisplayName("Name U_ID")]
    public string NameU_ID { get; set; }
    [System.ComponentModel.DisplayName("Matter U_ID")]
    public string MatterU_ID { get; set; }
  }
  public class XrefNameComparison : XrefLink
  {
    /// <summary>
    /// Adds nameID and nameLastAndFirst as IDLaw1 and LastAndFirstLaw1, so one row shows the xref's
    /// name beside the name it is compared with.
    /// </summary>
    public XrefNameComparison(string id, string caseNum, string type, string matterName, string lastAndFirst,
      string uid, string nameUid, string matterUid, string nameID, string nameLastAndFirst)
      : base(id, caseNum, type, matterName, lastAndFirst, uid, nameUid, matterUid)
    {
      IDLaw1 = nameID;
      LastAndFirstLaw1 = nameLastAndFirst;
    }

    [System.ComponentModel.DisplayName("Names: ID")]
    public string IDLaw1 { get; set; }
    [System.ComponentModel.DisplayName("Names: Name")]
    public string LastAndFirstLaw1 { get; set; }
  }
  public class XrefMatterComparison : XrefLink
  {
    /// <summary>
    /// Works like XrefNameComparison, but adds mattersCaseNum and mattersMatterName as CaseNumLaw3
    /// and MatterNameLaw3, captioned under "Matter:".
    /// </summary>
    public XrefMatterComparison(string id, string caseNum, string type, string matterName, string lastAndFirst,
      string uid, string nameUid, string matterUid, string mattersCaseNum, string mattersMatterName)
      : base(id, caseNum, type, matterName, lastAndFirst, uid, nameUid, matterUid)
      {
        CaseNumLaw3 = mattersCaseNum;
        MatterNameLaw3 = mattersMatterName;
      }


    [System.ComponentModel.DisplayName("Matter: Case Number")]
    public string CaseNumLaw3 { get; set; }
    [System.ComponentModel.DisplayName("Matter: Matter Name")]
    public string MatterNameLaw3 { get; set; }

  }

}
