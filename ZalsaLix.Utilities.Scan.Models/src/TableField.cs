/*
 * Plain records naming a table and a field, with TableFieldType adding the field's type;
 * DisplayName attributes give spaced captions to UI that reads System.ComponentModel metadata.
 */
using Prism.Mvvm;
using System;
using System.ComponentModel;

namespace ZalsaLix.Utilities.Scan.Models
{
    public class TableField
    {
        [DisplayName("Table Name")]
        public string TableName { get; set; }
        /// <summary>
        /// No DisplayName here, so such UI shows the property name Field as is.
        /// </summary>
        public string Field { get; set; }
        public TableField(string tableName, string field)
        {
            TableName = tableName;
            Field = field;
        }
}

    public class TableFieldType : TableField
    {
        [DisplayName("Field Type")]
        public string FieldType { get; set; }
        public TableFieldType(string tableName, string field, string fieldType) : base(tableName, field)
        {
            FieldType = fieldType;
        }
    }
}
