/*
 * Models a name record whose equality is by value over four of its five properties, so matching
 * instances compare equal with == and in hash-based collections.
 */
using System;
using System.ComponentModel;

namespace ZalsaLix.Utilities.Legacy.Models
{
    public class LawName
    {
        [DisplayName("Full Name")]
        public string Label1 { get; set; }
        public string ID { get; set; }
        public string Class { get; set; }
        public string Attorney { get; set; }
        public string U_ID { get; set; }

        public LawName(string label1, string id, string classCode, string attorney, string u_id)
        {
            Label1 = label1;
            ID = id;
            Class = classCode;
            Attorney = attorney;
            U_ID = u_id;
        }




        public override Boolean Equals(Object other)
        {
            LawName otherName = other as LawName;
            // Casting to object avoids the overloaded == below, which would recurse back into
            // Equals.
            if ((object)otherName != null)
            {
                // U_ID is not compared, so records differing only in U_ID are equal.
                return (Label1 == otherName.Label1) && (ID == otherName.ID) && (Class == otherName.Class) && (Attorney == otherName.Attorney);
            }

            else
                return false;
        }

        public override int GetHashCode()
        {
            int h1 = Label1 == null ? 0 : Label1.GetHashCode();
            int h2 = ID == null ? 0 : ID.GetHashCode();
            int h3 = Class == null ? 0 : Class.GetHashCode();
            int h4 = Attorney == null ? 0 : Attorney.GetHashCode();

            // Hashes the same four fields Equals compares, with null as 0, so equal records hash
            // alike.
            return (h1 ^ h2 ^ h3 ^ h4);
        }

        public static bool operator ==(LawName x, LawName y)
        {
            // Null equals only null; otherwise Equals decides.
            if ((object)x == null)
                return (object)y == null;
            return x.Equals(y);
        }

        public static bool operator !=(LawName x, LawName y)
        {
            return !(x == y);
        }
    }

}
