/*
 * Describes one table field by its name, type name, position, size and count of decimals.
 */
using System;
using Common = ZalsaLix.Utilities.Common;

namespace ZalsaLix.Utilities.Legacy.Models
{
  public class ExtendedFieldInfo
  {
    public string Name { get; set; }
    public string Type { get; set; }
    public int Ordinal { get; set; }
    public int Size { get; set; }
    public int Decimals { get; set; }
  }
}
