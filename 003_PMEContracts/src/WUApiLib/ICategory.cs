using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Security;
using System.Reflection;

namespace WUApiLib
{
    /// <summary>
    /// Local copy of the COM interface; its Guid and DispIds must match the Windows Update Agent
    /// type exactly. Calls go through IDispatch by DispId, as the interface declares only some of
    /// its members. It is an ordinary type of this assembly, so the other parts and the Windows
    /// Update Agent stand-in use this one declaration.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [DefaultMember("Name")]
    [Guid("81DDC1B8-9D35-47A6-B471-5B80F519223B")]
    public interface ICategory
    {
        /// <summary>
        /// DispId 0 is the default member, matching DefaultMember("Name").
        /// </summary>
        [DispId(0)]
        string Name
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(0)]
            get;
        }
        [DispId(0x60020001)]
        string CategoryID
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(0x60020001)]
            get;
        }
        [DispId(0x60020003)]
        string Description
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(0x60020003)]
            get;
        }
        [DispId(0x60020005)]
        int Order
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(0x60020005)]
            get;
        }
        /// <summary>
        /// Returns another ICategory, so a walk up the tree goes through COM.
        /// </summary>
        [DispId(0x60020006)]
        ICategory Parent
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(0x60020006)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
        [DispId(0x60020007)]
        string Type
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(0x60020007)]
            get;
        }
    }
}
