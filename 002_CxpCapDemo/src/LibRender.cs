/*
 * Declares the managed side of a native video render library: enums and structs whose values and
 * field order must match the native definitions, plus cdecl P/Invoke entry points.
 * MWCreateVideoRender returns a handle that every other import takes as hVideoRender. MWInitRender
 * takes an mw_init_setting_t and a window handle. MWRenderFrame draws a raw frame pointer under an
 * mw_render_ctrl_setting_t. Most calls report an mw_videorender_result_e.
 */
using System;
using System.Runtime.InteropServices;

namespace CxpCapDemo
{
    public class LibRender
    {
        /// <summary>
        /// Values cross unchanged as a four-byte int. The four non-auto modes are 1, 2, 4 and 8,
        /// each a single bit.
        /// </summary>
        public enum mw_map_mode_e
        {
            MW_MAP_MODE_AUTO = 0,
            MW_INTEL_MAP_TEXT = 1,
            MW_AMD_MAP_BUF = 2,
            MW_GL_MAP_BUF = 4,
            MW_NVIDIA_MAP_TEXT = 8,
            MW_MAP_MODE_COUNT = 9
        }

        /// <summary>
        /// Members without an explicit value take the previous value plus one. So YUY2 10 runs to
        /// BGR16 24, and MONO8 to MONO16 run 101 to 105. Each Bayer order fills its own hundred, BG
        /// 201 to 205 up to RG 501 to 505, and MW_RENDER_COUNT ends at 506.
        /// </summary>
        public enum mw_colorformat_e
        {
            MW_RENDER_AUTO,
            MW_RENDER_BGR8,
            MW_RENDER_RGBA,
            MW_RENDER_RGB10,
            MW_RENDER_BGRA,
            MW_RENDER_YUY2 = 10,
            MW_RENDER_NV12,
            MW_RENDER_P010,
            MW_RENDER_I420,
            MW_RENDER_I422,
            MW_RENDER_UYVY,
            MW_RENDER_V308,
            MW_RENDER_V408,
            MW_RENDER_NV16,
            MW_RENDER_P210,
            MW_RENDER_Y410,
            MW_RENDER_BGR10,
            MW_RENDER_BGR12,
            MW_RENDER_BGR14,
            MW_RENDER_BGR16,
            MW_RENDER_RGB24 = 51,
            MW_RENDER_MONO8 = 101,
            MW_RENDER_MONO10,
            MW_RENDER_MONO12,
            MW_RENDER_MONO14,
            MW_RENDER_MONO16,
            MW_RENDER_BAYERBG8 = 201,
            MW_RENDER_BAYERBG10,
            MW_RENDER_BAYERBG12,
            MW_RENDER_BAYERBG14,
            MW_RENDER_BAYERBG16,
            MW_RENDER_BAYERGB8 = 301,
            MW_RENDER_BAYERGB10,
            MW_RENDER_BAYERGB12,
            MW_RENDER_BAYERGB14,
            MW_RENDER_BAYERGB16,
            MW_RENDER_BAYERGR8 = 401,
            MW_RENDER_BAYERGR10,
            MW_RENDER_BAYERGR12,
            MW_RENDER_BAYERGR14,
            MW_RENDER_BAYERGR16,
            MW_RENDER_BAYERRG8 = 501,
            MW_RENDER_BAYERRG10,
            MW_RENDER_BAYERRG12,
            MW_RENDER_BAYERRG14,
            MW_RENDER_BAYERRG16,
            MW_RENDER_COUNT
        }

        public enum mw_color_space_e
        {
            MW_CSP_AUTO = 0,
            MW_CSP_BT_601,
            MW_CSP_BT_709,
            MW_CSP_BT_2020,
            MW_CSP_COUNT
        }

        public enum mw_color_space_level_e
        {
            MW_CSP_LEVELS_AUTO = 0,
            MW_CSP_LEVELS_TV,
            MW_CSP_LEVELS_PC,
            MW_CSP_LEVELS_COUNT
        }

        /// <summary>
        /// Has no StructLayout attribute, so it marshals sequentially with default packing in the
        /// declared order. Each bool field crosses as four bytes, the default for bool in marshaled
        /// structs. The IntPtr fields are pointer-sized, so offsets differ between 32- and 64-bit
        /// processes.
        /// </summary>
        public struct mw_init_setting_t
        {
            public bool m_b_reverse;

            public mw_colorformat_e m_format;

            public uint m_u32_width;

            public uint m_u32_height;

            public uint m_u32_buf_num;

            public mw_color_space_e m_csp;

            public mw_map_mode_e m_map_mode;

            public mw_color_space_level_e m_csp_lvl_in;

            public mw_color_space_level_e m_csp_lvl_out;

            public IntPtr m_pptr;

            public IntPtr m_glptr;

            public bool m_b_resize;

            public IntPtr osd_data;

            public uint osd_width;

            public uint osd_height;
        }

        /// <summary>
        /// Passed by reference to MWRenderFrame and laid out like mw_init_setting_t: m_b_hdr takes
        /// four bytes, then the three single-byte fields, then the floats.
        /// </summary>
        public struct mw_render_ctrl_setting_t
        {
            public uint m_u32_display_w;

            public uint m_u32_display_h;

            public uint m_u32_width;

            public uint m_u32_height;

            public bool m_b_hdr;

            public byte m_u8_val_ctrl;

            public byte m_u8_threshold;

            public byte m_u8_process_index;

            public float m_f32_hue;

            public float m_f32_saturate;

            public float m_f32_value;
        }

        /// <summary>
        /// Zero is MW_VIDEORENDER_NO_ERROR. The other codes are grouped by explicit tens: 10 to 17,
        /// 20 to 24, 30 to 35, and CUDA_ERROR 40 to BUF_ERR 42.
        /// </summary>
        public enum mw_videorender_result_e
        {
            MW_VIDEORENDER_NO_ERROR,
            MW_VIDEORENDER_BUF_NUM_OUTOFRANGE,
            MW_VIDEORENDER_BUF_CREATE_FAIL,
            MW_VIDEORENDER_BUF_RENDER_NOT_OPENED,
            MW_VIDEORENDER_BUF_NONE,
            MW_VIDEORENDER_COLORFORMAT_ERROR,
            MW_VIDEORENDER_MAP_MODE_ERROR,
            MW_VIDEORENDER_GEN_TEXTURE_ERROR = 10,
            MW_VIDEORENDER_MAPBUFFER_ERROR,
            MW_VIDEORENDER_CREATE_SHADER_ERROR,
            MW_VIDEORENDER_COMPILE_SHADER_ERROR,
            MW_VIDEORENDER_LINK_ERROR,
            MW_VIDEORENDER_GEN_FBO_ERROR,
            MW_VIDEORENDER_GEN_RBO_ERROR,
            MW_VIDEORENDER_SIZE_ERROR,
            MW_VIDEORENDER_SETPIXELFORMAT_ERROR = 20,
            MW_VIDEORENDER_SETCONTEXT_ERROR,
            MW_VIDEORENDER_RENDER_NULL,
            MW_VIDEORENDER_DATA_NULL,
            MW_VIDEORENDER_COLOR_CTRL_ERROR,
            MW_VIDEORENDER_GLVAR_ERROR = 30,
            MW_VIDEORENDER_RENDER_DATA_NULL,
            MW_VIDEORENDER_GLVERSION_ERROR,
            MW_VIDEORENDER_GLVERSION_UNSUPPORT,
            MW_VIDEORENDER_COLOR_SPACE_MODE_ERROR,
            MW_VIDEORENDER_COLOR_SPACE_LEVEL_ERROR,
            MW_VIDEORENDER_CUDA_ERROR = 40,
            MW_VIDEORENDER_CUDA_NODEVICE,
            MW_VIDEORENDER_BUF_ERR
        }

        /// <summary>
        /// Returns the opaque handle passed as hVideoRender to the other imports here.
        /// </summary>
        [DllImport("LibMWVideoRender.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr MWCreateVideoRender();

        [DllImport("LibMWVideoRender.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern mw_videorender_result_e MWDestoryFrameBuffer(IntPtr hVideoRender);

        [DllImport("LibMWVideoRender.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void MWDestoryVideoRender(IntPtr hVideoRender);

        /// <summary>
        /// t_setting goes by reference as a pointer to a marshaled copy. t_b_glew, a bool
        /// parameter, marshals as four bytes by default.
        /// </summary>
        [DllImport("LibMWVideoRender.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern mw_videorender_result_e MWInitRender(IntPtr hVideoRender, ref mw_init_setting_t t_setting, IntPtr hwnd, bool t_b_glew);

        /// <summary>
        /// The marshaler does not copy the memory behind t_p_data, so it must stay valid until the
        /// call returns.
        /// </summary>
        [DllImport("LibMWVideoRender.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern mw_videorender_result_e MWRenderFrame(IntPtr hVideoRender, IntPtr t_p_data, ref mw_render_ctrl_setting_t t_setting, uint t_u32_glvar, uint t_u32_gldefault, bool t_b_buffer);

        [DllImport("LibMWVideoRender.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern mw_videorender_result_e MWOSDSetShow(IntPtr hVideoRender, bool bShow);

        [DllImport("LibMWVideoRender.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void MWMakeContext(IntPtr hVideoRender);
    }
}
