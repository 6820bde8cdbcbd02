/*
 * Declares the COM interop view of the Windows Firewall rule API: enums for a rule's direction, IP
 * protocol and action, and three interfaces through which a firewall policy exposes its rule
 * collection, rules are read or set, and new rules are added. Each interface is bound by its Guid,
 * and calls go through vtable slots in declaration order, so the order of members is part of the
 * contract.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Runtime.CompilerServices;

namespace NetFwTypeLib
{
    /// <summary>
    /// Only IN is numbered, so OUT and MAX follow as 2 and 3.
    /// </summary>
    public enum NET_FW_RULE_DIRECTION_
    {
        NET_FW_RULE_DIR_IN = 1,
        NET_FW_RULE_DIR_OUT,
        NET_FW_RULE_DIR_MAX
    }

    public enum NET_FW_IP_PROTOCOL_
    {
        /// <summary>
        /// 6 and 17 are the IP protocol numbers for TCP and UDP, while 256 lies outside that 0–255
        /// range.
        /// </summary>
        NET_FW_IP_PROTOCOL_TCP = 6,
        NET_FW_IP_PROTOCOL_UDP = 17,
        NET_FW_IP_PROTOCOL_ANY = 256
    }

    public enum NET_FW_ACTION_
    {
        NET_FW_ACTION_BLOCK = 0,
        NET_FW_ACTION_ALLOW = 1,
        NET_FW_ACTION_MAX = 2,
    }

    [ComImport]
    [Guid("AF230D27-BABA-4E42-ACED-F524F22CFCE2")]
    public interface INetFwRule
    {
        [DispId(1)]
        string Name
        {
            [MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)][DispId(1)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)][DispId(1)][param: In][param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
        [DispId(2)]
        string Description
        {
            [MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)][DispId(2)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)][DispId(2)][param: In][param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
        /// <summary>
        /// Reserves four vtable slots so Protocol lands where the native interface expects it;
        /// deleting or reordering any gap or member shifts every later call onto a different native
        /// method.
        /// </summary>
        void _VtblGap1_4();
        /// <summary>
        /// Typed as int, so a NET_FW_IP_PROTOCOL_ value must be cast when assigned.
        /// </summary>
        [DispId(5)]
        int Protocol
        {
            [MethodImpl(MethodImplOptions.InternalCall)][DispId(5)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)][DispId(5)][param: In]
            set;
        }
        [DispId(6)]
        string LocalPorts
        {
            [MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)][DispId(6)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)][DispId(6)][param: In][param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
        void _VtblGap2_8();
        [DispId(11)]
        NET_FW_RULE_DIRECTION_ Direction
        {
            [MethodImpl(MethodImplOptions.InternalCall)][DispId(11)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)][DispId(11)][param: In]
            set;
        }
        void _VtblGap3_2();
        [DispId(13)]
        string InterfaceTypes
        {
            [MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)][DispId(13)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)][DispId(13)][param: In][param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
        [DispId(14)]
        bool Enabled
        {
            [MethodImpl(MethodImplOptions.InternalCall)][DispId(14)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)][DispId(14)][param: In]
            set;
        }
        void _VtblGap4_6();
        [DispId(18)]
        NET_FW_ACTION_ Action
        {
            [MethodImpl(MethodImplOptions.InternalCall)][DispId(18)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)][DispId(18)][param: In]
            set;
        }
    }

    [ComImport]
    [Guid("9C4C6277-5027-441E-AFAE-CA1F542DA009")]
    public interface INetFwRules : IEnumerable
    {
        void _VtblGap1_1();
        [MethodImpl(MethodImplOptions.InternalCall)][DispId(2)]
        void Add
        (
            [In][MarshalAs(UnmanagedType.Interface)]
            INetFwRule rule
        );

        void _VtblGap2_2();
        
        /// <summary>
        /// DispId -4 is the standard enumerator id, and the custom marshaler wraps the returned
        /// IEnumVARIANT as an IEnumerator so foreach works over the rules.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)][DispId(-4)][return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();
    }

    [ComImport]
    [Guid("98325047-C671-4174-8D81-DEFCD3F03186")]
    public interface INetFwPolicy2
    {
        /// <summary>
        /// Eleven slots are skipped so Rules sits at its native position.
        /// </summary>
        void _VtblGap1_11();
        [DispId(7)]
        INetFwRules Rules
        {
            [MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.Interface)][DispId(7)]
            get;
        }
    }
}
