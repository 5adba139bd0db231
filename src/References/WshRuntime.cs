/*
 * Declares only the two COM interfaces needed to turn a shortcut file into its target path.
 * WshShell.CreateShortcut loads a link by its path and returns an object that callers cast to
 * IWshShortcut. Reading TargetPath on that object then gives the stored target.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    [ComImport, Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B"), CompilerGenerated, DefaultMember("FullName")]
    [TypeIdentifier("4865825b-fb83-3ed9-881d-e225e43134f5", "IWshRuntimeLibrary.IWshShortcut")]
    public interface IWshShortcut
    {

        [DispId(0)]
        string FullName { 
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// The runtime reads this name as a run of skipped vtable slots, so TargetPath binds to the
        /// slot the COM object expects; removing it would shift every later member.
        /// </summary>
        void _VtblGap1_9();

        [DispId(0x3ed)]
        string TargetPath
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x3ed)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x3ed)]
            [param: In, MarshalAs(UnmanagedType.BStr)]
            set;
        }
    }

    [ComImport, Guid("41904400-BE18-11D3-A28B-00104BD35090"), CompilerGenerated, CoClass(typeof(object))]
    [TypeIdentifier("4865825b-fb83-3ed9-881d-e225e43134f5", "IWshRuntimeLibrary.WshShell")]
    public interface WshShell
    {
        void _VtblGap1_4();

        [return: MarshalAs(UnmanagedType.IDispatch)]
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x3ea)]
        object CreateShortcut([In, MarshalAs(UnmanagedType.BStr)] string PathLink);
    }

}
