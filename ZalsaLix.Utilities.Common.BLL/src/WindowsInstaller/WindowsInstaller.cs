/*
 * Declares minimal late-bound COM views of the Windows Installer automation objects, each
 * dispatched by DispId through IDispatch. Calls chain in order: OpenDatabase returns a Database,
 * OpenView turns an SQL query into a View, and Execute runs it. Fetch then returns one Record per
 * call, the Record indexer reads a field as text, and Close ends the view. TypeIdentifier marks
 * them for type equivalence with the library's own definitions.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;


namespace WindowsInstaller
{
	/// <summary>
	/// OpenMode is marshalled as a VARIANT, so the caller boxes whatever mode value it passes.
	/// </summary>
	[ComImport]
	[Guid("000C1090-0000-0000-C000-000000000046")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[TypeIdentifier]
	public interface Installer
	{
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(4)]
		[return: MarshalAs(UnmanagedType.Interface)]
		Database OpenDatabase([In][MarshalAs(UnmanagedType.BStr)] string DatabasePath, [In][MarshalAs(UnmanagedType.Struct)] object OpenMode);
	}

	/// <summary>
	/// Only OpenView is declared; its DispId must match the automation object, since IDispatch
	/// routes calls by number rather than by name.
	/// </summary>
	[ComImport]
	[Guid("000C109D-0000-0000-C000-000000000046")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[TypeIdentifier]
	public interface Database
	{
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(3)]
		[return: MarshalAs(UnmanagedType.Interface)]
		View OpenView([In][MarshalAs(UnmanagedType.BStr)] string Sql);
	}
	/// <summary>
	/// Query view over an installer database, exposing only Execute, Fetch and Close.
	/// </summary>
	[ComImport]
	[Guid("000C109C-0000-0000-C000-000000000046")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[TypeIdentifier]
	public interface View
	{
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(1)]
		void Execute([In][MarshalAs(UnmanagedType.Interface)] Record Params = null);

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(2)]
		[return: MarshalAs(UnmanagedType.Interface)]
		Record Fetch();

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(4)]
		void Close();
	}

	/// <summary>
	/// One row fetched from a view, exposing only its string fields.
	/// </summary>
	[ComImport]
	[Guid("000C1093-0000-0000-C000-000000000046")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[TypeIdentifier]
	public interface Record
	{
		/// <summary>
		/// The text of the given field, numbered from 1.
		/// </summary>
		[DispId(1)]
		[IndexerName("StringData")]
		string this[int Field]
		{
			[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
			[DispId(1)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}
	}
}
