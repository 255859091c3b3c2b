/*
 * Holds a user's ID, first and last name, email and SID, all given to the single constructor.
 */
namespace ZalsaLix.Utilities.Legacy.Models
{
  public class LawUser
  {
    public LawUser(string id, string firstName, string lastName, string email, string sid)
    {
      ID = id;
      FirstName = firstName;
      LastName = lastName; 
      Email = email;
      SID = sid;
    }

    /// <summary>
    /// DisplayName gives readable captions to the first three properties, while Email and SID keep
    /// their own names.
    /// </summary>
    [System.ComponentModel.DisplayName("User ID")]
    public string ID { get; set; }
    [System.ComponentModel.DisplayName("First Name")]
    public string FirstName { get; set; }
    [System.ComponentModel.DisplayName("Last Name")]
    public string LastName { get; set; }
    public string Email { get; set; }
    public string SID { get; set; }
  }
}
