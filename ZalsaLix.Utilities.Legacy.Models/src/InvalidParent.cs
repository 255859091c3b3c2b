/*
 * Pairs a path string with an integer count.
 */
namespace ZalsaLix.Utilities.Legacy.Models
{  
  public class InvalidParent
  {
    public string Path { get; set; }
    public int Count { get; set; }
  }
}
