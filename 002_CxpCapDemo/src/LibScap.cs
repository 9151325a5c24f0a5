/*
 * Declares managed bindings for a native capture library and a raw-to-file converter: enums,
 * structs mirroring native layouts, the cdecl frame callback type and P/Invoke entry points.
 * Handles from scap_create_by_card, scap_create_by_camera and scap_create_card are passed back as
 * h_cap or h_card. The callback given to scap_start_capture receives a buffer handle, base pointer
 * and size, the same triple scap_get_buf returns through ref parameters. That h_buf is also what
 * scap_back_buffer and scap_get_buf_info take. Boolean results are read as one byte, and feature
 * names go as ANSI strings.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CxpCapDemo
{
    public class LibScap
    {
        /// <summary>
        /// i_timeout is an unsigned 64-bit value, the same type as the i_timeout argument of
        /// scap_get_buf.
        /// </summary>
        public struct cxp_callback_param
        {
            public ulong i_timeout;
        }

        /// <summary>
        /// Values 0 to 3. raw_to_file_param_t stores the choice in a uint, so a member must be cast
        /// when filling it.
        /// </summary>
        public enum conv_file_type_t
        {
            conv_raw,
            conv_tiff,
            conv_mim,
            conv_opencv_bmp
        }

        /// <summary>
        /// Filled by scap_get_buf_info. Without StructLayout it marshals sequentially with natural
        /// alignment. tl_type is a 32-byte inline ANSI character array turned into a managed string
        /// on return.
        /// </summary>
        public struct cxp_buf_info
        {
            public long offset_x;

            public long offset_y;

            public long width;

            public long height;

            public long format;

            public IntPtr p_base;

            public IntPtr p_private;

            public ulong buf_size;

            public ulong timestamp;

            public ulong frame_id;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string tl_type;
        }

        /// <summary>
        /// The two byte fields sit at offsets 24 and 25, so default packing pads to 32 for
        /// announce_min, 40 bytes in all. The managed sequential layout reproduces this.
        /// </summary>
        public struct cxp_ds_info
        {
            public ulong num_announced;

            public ulong num_queued;

            public ulong payload_size;

            public byte is_grabbing;

            public byte defines_payloadsize;

            public ulong announce_min;
        }

        /// <summary>
        /// Filled by scap_get_camera_info. The long width and height need an explicit cast to fill
        /// the uint sizes of the render settings.
        /// </summary>
        public struct cxp_std_features
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string device_vendor_name;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string device_model_name;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string device_serial_number;

            public long width;

            public long height;

            public long format;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string format_str;

            public long offset_x;

            public long offset_y;
        }

        /// <summary>
        /// Pack = 1 leaves no padding, so this is exactly 8 bytes, the smallest view overlaid in
        /// node_info_t.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct enum_info_t
        {
            public uint str_need_size;

            public uint str_num;
        }

        /// <summary>
        /// Four doubles make 32 bytes, the same size as integer_info_t, which shares its bytes
        /// inside node_info_t.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct float_info_t
        {
            public double f_min;

            public double f_max;

            public double f_inc;

            public double f_value;
        }

        /// <summary>
        /// Filled by scap_preread_device_info. Pack = 1 places each field right after the previous
        /// one, so the one-byte IsAvailable is followed directly by CxpLinkConfiguration. Each
        /// string SizeConst is a byte count of an inline ANSI array.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct gentl_dev_info
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string DeviceID;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceVendorName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceModelName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string TlType;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceDisplayName;

            public uint AccessStatus;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string DeviceUserID;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string DeviceSerialNumber;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceVersion;

            public ulong TsFrequency;

            public uint DevIndex;

            public long MaxDevNum;

            public byte IsAvailable;

            public uint CxpLinkConfiguration;

            public uint CLLinkConfiguration;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public byte[] reserve;
        }

        /// <summary>
        /// Filled by scap_preread_card_info, which takes only card_index, so it can be read before
        /// any card handle exists.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct gentl_if_info
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string if_id;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string if_display_name;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string if_tltype;

            public uint IfIndex;

            public long MaxIfNum;

            public uint BoardIndex;

            public byte IsAvailable;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public byte[] reserve;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct integer_info_t
        {
            public long i_min;

            public long i_max;

            public long i_inc;

            public long i_value;
        }

        /// <summary>
        /// Implicit values 0 to 6 in declared order.
        /// </summary>
        public enum node_access_mode_t
        {
            NI,
            NA,
            WO,
            RO,
            RW,
            _UndefinedAccesMode,
            _CycleDetectAccesMode
        }

        /// <summary>
        /// Filled by scap_get_node_info. With Pack = 1 the offsets are node_type 0, mode_access 4,
        /// node_info 8 (32 bytes), node_vb 40 and reserve 44, 104 bytes in all. node_type_t has
        /// T_INTEGER, T_FLOAT and T_ENUMERATION members matching the three views of node_info.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct mw_node_info_t
        {
            public node_type_t node_type;

            public node_access_mode_t mode_access;

            public node_info_t node_info;

            public visibility_t node_vb;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60)]
            public byte[] reserve;
        }

        /// <summary>
        /// Every field at offset 0 makes this a union the size of its largest view, 32 bytes.
        /// Writing one view overwrites the others, and reading longs as doubles gives unrelated
        /// numbers.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct node_info_t
        {
            [FieldOffset(0)]
            public integer_info_t integer_info;

            [FieldOffset(0)]
            public float_info_t float_info;

            [FieldOffset(0)]
            public enum_info_t enum_info;
        }

        /// <summary>
        /// T_VALUE 0 to T_PORT 11 by implicit increment; T_NODE_TYPE_ID stands apart at 1000.
        /// </summary>
        public enum node_type_t
        {
            T_VALUE,
            T_BASE,
            T_INTEGER,
            T_BOOLEAN,
            T_COMMAND,
            T_FLOAT,
            T_STRING,
            T_REGISTER,
            T_CATEGORY,
            T_ENUMERATION,
            T_ENUMENTRY,
            T_PORT,
            T_NODE_TYPE_ID = 1000
        }

        /// <summary>
        /// These codes go unchanged into raw_to_file_param_t.pixelfmt, a uint, so a member must be
        /// cast.
        /// </summary>
        public enum raw_pixelfmt_t
        {
            r_mono8 = 17301505,
            r_mono10 = 17825795,
            r_mono12 = 17825797,
            r_bayer_rg8 = 17301513,
            r_bayer_rg10 = 17825805,
            r_bayer_rg12 = 17825809
        }

        /// <summary>
        /// In a 64-bit process with Pack = 1 the offsets are pixelfmt 0, p_data 4, data_len 12,
        /// width 20, height 24, conv_file_type 28 and reserve 32, 96 bytes in all. p_data is a bare
        /// pointer, so its memory must outlive the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct raw_to_file_param_t
        {
            public uint pixelfmt;

            public IntPtr p_data;

            public ulong data_len;

            public uint width;

            public uint height;

            public uint conv_file_type;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] reserve;
        }

        /// <summary>
        /// A delegate passed to native code must stay referenced from managed code while native
        /// code may call it. Otherwise the garbage collector can reclaim it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void scap_callback(IntPtr p_cb_contex, IntPtr h_buf, IntPtr p_base, ulong size);

        /// <summary>
        /// Passed as cap_level to the feature get/set calls, scap_set_param_by_file and
        /// scap_get_node_info; values 0 to 2.
        /// </summary>
        public enum scap_level
        {
            scap_interface,
            scap_device,
            scap_camera
        }

        public enum scap_log_level
        {
            scap_stop,
            scap_debug,
            scap_info,
            scap_warning,
            scap_error,
            scap_all = 99
        }

        /// <summary>
        /// Pack = 1 layout: 32 inline ANSI bytes, longs at 32 and 40, then five doubles from 48, 88
        /// bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SequencerControlParam
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string SequencerMode;

            public long SequencerSetCount;

            public long SequencerSetSelector;

            public double SequencerExposureTime;

            public double SequencerGainRaw;

            public double SequencerBalanceRatio_R;

            public double SequencerBalanceRatio_G;

            public double SequencerBalanceRatio_B;
        }

        public enum visibility_t
        {
            VB_Beginner,
            VB_Expert,
            VB_Guru,
            VB_Invisible,
            VB_UndefinedVisibility = 99
        }

        /// <summary>
        /// MarshalAs I1 reads the result as one byte instead of the default four.
        /// </summary>
        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool scap_init();

        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void scap_done();

        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr scap_create_by_card(uint card_index);

        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool scap_close_by_card(IntPtr h_cap);

        /// <summary>
        /// String parameters default to ANSI, null-terminated copies, here and in every
        /// feature-name argument below.
        /// </summary>
        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool scap_set_param_by_file(IntPtr h_cap, scap_level cap_level, string config_file);

        /// <summary>
        /// p_cb_context is an opaque pointer the marshaler does not touch. with_control, without
        /// MarshalAs, crosses as four bytes.
        /// </summary>
        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool scap_start_capture(IntPtr h_cap, scap_callback frame_cb, IntPtr p_cb_context, uint buf_count, ulong cap_count, bool with_control);

        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool scap_back_buffer(IntPtr h_cap, IntPtr h_buf);

        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool scap_stop_capture(IntPtr h_cap);

        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool scap_init_log(string log_folder, scap_log_level log_level);

        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool scap_set_string(IntPtr h_cap, scap_level cap_level, string pFeature, string pStr);

        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool scap_set_command(IntPtr h_cap, scap_level cap_level, string pFeature);

        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool scap_set_integer(IntPtr h_cap, scap_level cap_level, string pFeature, long iValue);

        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool scap_set_float(IntPtr h_cap, scap_level cap_level, string pFeature, double fValue);

        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int scap_get_last_error(IntPtr h_cap);

        /// <summary>
        /// sErrText needs its capacity set before the call, since native code writes into a buffer
        /// of that size. size goes by reference and is read back.
        /// </summary>
        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int scap_get_last_error_info(StringBuilder sErrText, ref ulong size);

        /// <summary>
        /// fast_mode defaults to true when omitted. The ref struct is copied back, turning its
        /// inline arrays into strings.
        /// </summary>
        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool scap_get_camera_info(IntPtr h_cap, ref cxp_std_features p_camera_info, bool fast_mode = true);

        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool scap_get_data_stream_info(IntPtr h_cap, ref cxp_ds_info p_ds_info, bool fast_mode = true);

        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool scap_get_buf_info(IntPtr h_cap, IntPtr h_buf, ref cxp_buf_info buf_info, bool fast_mode = true);

        /// <summary>
        /// Returns a card handle for scap_create_by_camera and scap_preread_device_info.
        /// </summary>
        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr scap_create_card(uint card_index);

        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr scap_create_by_camera(IntPtr h_card, uint camera_index);

        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool scap_close_by_camera(IntPtr h_cap);

        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool scap_close_card(IntPtr h_cap);

        /// <summary>
        /// pStr needs preallocated capacity, as with scap_get_last_error_info. piSize is read back
        /// after the call.
        /// </summary>
        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool scap_get_string(IntPtr h_cap, scap_level cap_level, string pFeature, StringBuilder pStr, ref ulong piSize);

        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool scap_get_integer(IntPtr h_cap, scap_level cap_level, string pFeature, ref long piValue);

        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool scap_get_float(IntPtr h_cap, scap_level cap_level, string pFeature, ref double piValue);

        /// <summary>
        /// Imported from a separate converter library. It returns an int code rather than a
        /// byte-sized bool.
        /// </summary>
        [DllImport("mw_base_converter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int mw_conv_raw_to_file(ref raw_to_file_param_t conv_param, string output_filename);

        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool scap_start(IntPtr h_cap, uint buf_count);

        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool scap_stop(IntPtr h_cap);

        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool scap_pause(IntPtr h_cap);

        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool scap_restart(IntPtr h_cap);

        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool scap_set_callback_param(IntPtr h_cap, ref cxp_callback_param p_cb_param);

        /// <summary>
        /// The pixel memory at pp_base is native and not copied by the marshaler. Managed code
        /// reads it through the pointer, for example with Marshal.Copy.
        /// </summary>
        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool scap_get_buf(IntPtr h_cap, ulong i_timeout, ref IntPtr p_hbuf, ref IntPtr pp_base, ref ulong p_buf_size);

        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool scap_preread_card_info(uint card_index, ref gentl_if_info p_pre_if_info);

        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool scap_preread_device_info(IntPtr h_card, uint dev_index, ref gentl_dev_info p_pre_dev_info);

        [DllImport("CEasyCapS.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool scap_get_node_info(IntPtr h_cap, scap_level cap_level, string pFeature, ref mw_node_info_t p_node_info);
    }
}
