/*
 * Holds two independent data models. OperationInfo records a described change with its time,
 * backup subfolder, modified table names and an undone flag. WindowsUser describes a Windows
 * account by domain, name, SID and image path, plus validated, change-notifying profile fields.
 * WindowsUser gets validation and notification from ValidatableBindableBase, so only properties
 * set through SetProperty raise change events.
 */
using ZalsaLix.Utilities.Common.Base;
using System;
using System.Collections.Generic;
using Prism.Mvvm;

namespace ZalsaLix.Utilities.Common.Models
{
    public class OperationInfo
    {
        public string Description { get; set; }

        public string BackupSubFolder { get; set; }

        public DateTime When { get; set; }

        public List<string> TablesModified { get; set; }

        public bool Undone { get; set; }

        /// <summary>
        /// tablesModified is stored as given, so the caller's list and this record share one
        /// instance.
        /// </summary>
        public OperationInfo( string description, string backupSubFolder, DateTime when, List<string> tablesModified, bool undone = false )
        {
            this.Description = description;
            this.BackupSubFolder = backupSubFolder;
            this.When = when;
            this.TablesModified = tablesModified;
            this.Undone = undone;
        }
    }

    public class WindowsUser : ValidatableBindableBase, Interfaces.IWindowsUser
    {
        private string _abacusUserID = null;
        private string _emailAddress;
        private string _firstName;
        private string _lastName;

        public WindowsUser( string domain
                            , string username
                            , string sid
                            , string imagePath
                            , bool usesAbacus = false
                          )
        {
            this.Domain = domain;
            this.Username = username;
            this.SID = sid;
            this.ImagePath = imagePath;
            this.UsesAbacus = usesAbacus;
        }

        public string Domain { get; set; }

        public string Username { get; set; }

        public string DomainAndUser
        {
            // A null part concatenates as empty; Domain "CORP" and Username "jdoe" give
            // "CORP\jdoe". Domain and Username are plain auto-properties, so this value raises no
            // change notification.
            get { return this.Domain + @"\" + this.Username; }
        }

        public string SID { get; set; }

        public string ImagePath { get; set; }

        public bool UsesAbacus { get; set; }

        public string AbacusUserID {
            get { return this._abacusUserID; }
            set
            {
                // Validation runs only when SetProperty reports a changed value. A null value
                // clears the errors, "A" adds the length error, and "AB" removes it.
                if ( SetProperty( ref _abacusUserID, value ) ) {
                    if( value != null && value.Length < 2 ) {
                        this.AddError( "Length must be 2 or more", nameof( AbacusUserID ) );
                    } else {
                        this.RemoveErrors( nameof( AbacusUserID ) );
                    }
                }
            }
        }

        public bool IsActive
        {
            // The && short-circuits, so SID is read only when UsesAbacus is true. SID must then be
            // non-null and at least 39 characters long, or Substring throws.
            get { return this.UsesAbacus && this.SID.Substring( 6, 33 ) != "21-818794158-3081965537-333553290"; }
        }

        public string EmailAddress
        {
            get { return this._emailAddress; }
            set { this.SetProperty( ref this._emailAddress, value ); }
        }

        public string FirstName
        {
            get { return this._firstName; }
            set { this.SetProperty( ref this._firstName, value ); }
        }

        public string LastName
        {
            get { return this._lastName; }
            set { this.SetProperty( ref this._lastName, value ); }
        }
    }
}
