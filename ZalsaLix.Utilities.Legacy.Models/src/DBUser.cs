/*
 * Holds a database user as a username and machine name, plus lists of applications and open
 * tables. Both lists start empty unless the third constructor replaces Applications with the list
 * it is given.
 */
using System.Collections.Generic;

namespace ZalsaLix.Utilities.Legacy.Models
{
  public class DBUser
  {
    public DBUser() { }
    public DBUser(string username, string machineName)
    {
      Username = username;
      MachineName = machineName;
    }
    public DBUser(string username, string machineName, List<string> applications)
    {
      Username = username;
      MachineName = machineName; 
      // The caller's list is stored as is, so later changes to it by either side show in both.
      Applications = applications;
    }

    public string Username { get; set; }
    public string MachineName { get; set; }
    public List<string> Applications { get; set; } = new List<string>();
    public List<string> TablesOpen { get; set; } = new List<string>();
  }
}
