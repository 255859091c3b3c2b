namespace ZalsaLix.Utilities.Common.BLL.Interfaces
{
	/// <summary>
	/// Specifies the type of SQL query to run.
	/// </summary>
	public enum SQLType
	{
		/// <summary>
		/// Meant to return a single value like Top 1, but it will run nonetheless.
		/// </summary>
		Reader,

		/// <summary>
		/// Extended data reader with all the limitations listed: null values being omitted, nonstandard data types, etc.
		/// </summary>
		ExtendedReader,

		/// <summary>
		/// Counters and the like.
		/// </summary>
		Scalar,

		/// <summary>
		/// Inserts, updates, deletes, create, drops, etc.
		/// </summary>
		NonQuery,

		/// <summary>
		/// Generates a DataTable in normal form - all data types are captured correctly, nulls are treated correctly, etc. But this version
		/// strips off all rows in favor of just the schema. Mostly for the DBManager.
		/// </summary>
		ReaderSchema,

		/// <summary>
		/// Generates a DataTable the same as an extended reader, but with the schema only.
		/// </summary>
		ExtendedReaderSchema,

		/// <summary>
		/// Meant for verifying the SQL. The pessimistic lock is lifted after this execution, I believe?
		/// </summary>
		Verify
	}
}
