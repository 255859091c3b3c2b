/*
 * Two single-flag attributes mark members. The Excel export leaves out properties whose
 * HideProperty has Hide set to true, while IsEditable only stores its flag here.
 */
using System;
using System.Linq;

namespace ZalsaLix.Utilities.Common.BLL
{
    [AttributeUsage(AttributeTargets.All,
                Inherited = false, AllowMultiple = false)]

    public sealed class IsEditable : Attribute
    {
        public IsEditable(bool editable)
        {
            Editable = editable;
        }

        public bool Editable { get; set; }
    }

    [AttributeUsage(AttributeTargets.All,
            Inherited = false, AllowMultiple = false)]

    public sealed class HideProperty : Attribute
    {
        public HideProperty(bool hide)
        {
            Hide = hide;
        }

        /// <summary>
        /// Only true hides a property: a property tagged HideProperty(false) is still exported.
        /// </summary>
        public bool Hide { get; set; }
    }
}
