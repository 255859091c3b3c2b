/*
 * Holds a timekeeper's initials, name parts and default rate. The three name parts and the rate
 * carry IsEditable(true), and Initials carries none.
 */
using System.ComponentModel;
using ZalsaLix.Utilities.Common.BLL;

namespace ZalsaLix.Utilities.Legacy.Models
{
  public class Timekeeper
  {
    public string Initials { get; set; }
    [IsEditable(true)]
    public string First { get; set; }
    [IsEditable(true)]
    public string Middle { get; set; }
    [IsEditable(true)]
    public string Last { get; set; }
    [IsEditable(true)]
    [DisplayName("Default Rate")]
    public double DefaultRate { get; set; }
  }
}
