/*
 * Pairs a category with a number, held as text in Statistic or as an int in StatisticInt.
 */
namespace ZalsaLix.Utilities.Legacy.Models
{
  public class Statistic
  {
    public string Category { get; set; }
    public string Number { get; set; }
  }
  public class StatisticInt
  {
    public string Category { get; set; }
    public int Number { get; set; }
  }
}
