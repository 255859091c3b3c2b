/*
 * Shares ID, matter number, date, path and UID across linked files. Documents add a name and type,
 * and emails add subject, sender and recipient.
 */
using System;

namespace ZalsaLix.Utilities.Legacy.Models
{
  /// <summary>
  /// Abstract, so only LinkedDoc or LinkedEmail can be created.
  /// </summary>
  public abstract class LinkedFile
  {
    public string ID { get; set; }
    public string MatterNum { get; set; }
    public DateTime Date { get; set; }
    public string Path { get; set; }
    public string UID { get; set; }
  }

  public class LinkedDoc : LinkedFile
  {
    public string Name { get; set; }
    public string DocType { get; set; }
  }

  public class LinkedEmail : LinkedFile
  {
    public string Subject { get; set; }
    public string From { get; set; }
    public string To { get; set; }
  }
}
