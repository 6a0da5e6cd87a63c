/*
 * Reads proxy configuration through one WinINet InternetQueryOption call and returns it as a
 * nullable ProxySettingResult. GetProxySettings writes three per-connection option records into
 * unmanaged memory and points an option-list record at them. WinINet then fills each record's
 * value union in place, and the same offsets are read back afterwards. The result keeps a flags
 * integer whole, and its properties decode it bit by bit, alongside two ANSI strings. Both
 * unmanaged blocks are freed before returning, whether the query succeeded or not.
 */
using System;
using System.Runtime.InteropServices;

namespace SetupInstallCommon
{
    /// <summary>
    /// Retrieves proxy settings from the Internet settings.
    /// </summary>
    /// <example>
    /// <code>
    /// var result = ProxySettingQuery.GetProxySettings();
    /// if (result != null)
    /// {
    ///     Console.WriteLine($"Proxy enabled: {result.Value.IsProxyEnabled}");
    ///     Console.WriteLine($"Proxy: {result.Value.ProxyServer}");
    ///     Console.WriteLine($"Autoconfiguration URL: {result.Value.AutoConfigUrl}");
    /// }
    /// </code>
    /// </example>
    public class ProxySettingQuery
    {
        /// <summary>
        /// Identifiers passed to InternetQueryOption: the first selects the per-connection query,
        /// and the others go into each record's DwOption to choose which value WinINet writes back
        /// into that record.
        /// </summary>
        private const int INTERNET_OPTION_PER_CONNECTION_OPTION = 75;
        private const int INTERNET_PER_CONN_FLAGS = 1;
        private const int INTERNET_PER_CONN_PROXY_SERVER = 2;
        private const int INTERNET_PER_CONN_PROXY_BYPASS = 3;
        private const int INTERNET_PER_CONN_AUTOCONFIG_URL = 4;

        /// <summary>
        /// Result of a proxy setting query.
        /// </summary>
        public struct ProxySettingResult
        {
            /// <summary>
            /// Raw flags value exactly as returned; the three Is properties below each test one bit
            /// of it, so no decoded copy is stored.
            /// </summary>
            private readonly int _flags;
            public string ProxyServer;
            public string AutoConfigUrl;

            /// <summary>
            /// Initializes a new instance of the <see cref="ProxySettingResult"/> struct.
            /// </summary>
            /// <param name="flags">The flags indicating the proxy settings.</param>
            /// <param name="proxyServer">The proxy server address.</param>
            /// <param name="autoConfigUrl">The URL for the automatic configuration script.</param>
            public ProxySettingResult(int flags, string proxyServer, string autoConfigUrl)
            {
                _flags = flags;
                ProxyServer = proxyServer;
                AutoConfigUrl = autoConfigUrl;
            }

            /// <summary>
            /// Each property masks a single bit: with flags 6 (binary 110), IsProxyEnabled and
            /// IsAutoConfigEnabled are true and IsAutoDetectEnabled is false.
            /// </summary>
            public readonly bool IsProxyEnabled => (_flags & 2) != 0;
            public readonly bool IsAutoConfigEnabled => (_flags & 4) != 0;
            public readonly bool IsAutoDetectEnabled => (_flags & 8) != 0;
        }

        /// <summary>
        /// Retrieves proxy settings from the Internet settings.
        /// </summary>
        /// <returns>A <see cref="ProxySettingResult"/> containing the proxy settings, or null if the query fails.</returns>
        public static ProxySettingResult? GetProxySettings()
        {
            // The record order fixes where each answer is read back after the query: index 0
            // flags, 1 proxy server, 2 autoconfig URL; reordering here means changing the offsets
            // used below.
            var options = new INTERNET_PER_CONN_OPTION[3];
            options[0].DwOption = INTERNET_PER_CONN_FLAGS;
            options[1].DwOption = INTERNET_PER_CONN_PROXY_SERVER;
            options[2].DwOption = INTERNET_PER_CONN_AUTOCONFIG_URL;

            // Marshal.SizeOf includes the padding before the pointer-sized union, so this stride
            // matches the native array layout in both 32-bit and 64-bit processes.
            var optionSize = Marshal.SizeOf(typeof(INTERNET_PER_CONN_OPTION));
            var optionsPtr = Marshal.AllocCoTaskMem(optionSize * options.Length);

            for (var i = 0; i < options.Length; i++)
            {
                // fDeleteOld is false because the freshly allocated block holds no earlier
                // structure whose references would need releasing.
                Marshal.StructureToPtr(options[i], optionsPtr + (i * optionSize), false);
            }

            // The list record holds only the address of the option array, so optionsPtr must stay
            // allocated until the results have been read back.
            var optionList = new INTERNET_PER_CONN_OPTION_LIST
            {
                DwSize = Marshal.SizeOf(typeof(INTERNET_PER_CONN_OPTION_LIST)),
                PszConnection = IntPtr.Zero,
                DwOptionCount = options.Length,
                DwOptionError = 0,
                POptions = optionsPtr
            };

            var optionListSize = optionList.DwSize;
            var optionListPtr = Marshal.AllocCoTaskMem(optionListSize);
            Marshal.StructureToPtr(optionList, optionListPtr, false);

            // WinINet writes each answer into the Value union of the records at optionsPtr, not
            // into the managed options array, which is why the results are read from unmanaged
            // memory below.
            var result = InternetQueryOption(IntPtr.Zero, INTERNET_OPTION_PER_CONNECTION_OPTION, optionListPtr, ref optionListSize);

            // Stays null when the query returns false, so callers get null rather than a partly
            // filled result.
            ProxySettingResult? settings = null;
            if (result)
            {
                // The first .Value unwraps the nullable produced by the as cast and the second is
                // the record's union field; DwValue and PszValue share offset 0, so each record is
                // read through whichever member its option fills.
                var flags = Marshal.PtrToStructure(optionsPtr, typeof(INTERNET_PER_CONN_OPTION)) as INTERNET_PER_CONN_OPTION?;
                var proxyServer = Marshal.PtrToStructure(optionsPtr + optionSize, typeof(INTERNET_PER_CONN_OPTION)) as INTERNET_PER_CONN_OPTION?;
                var autoConfigUrl = Marshal.PtrToStructure(optionsPtr + (2 * optionSize), typeof(INTERNET_PER_CONN_OPTION)) as INTERNET_PER_CONN_OPTION?;

                // A zero pointer gives a null string, so ProxyServer or AutoConfigUrl is null when
                // WinINet returns no value for it.
                settings = new ProxySettingResult(
                    flags.Value.Value.DwValue,
                    Marshal.PtrToStringAnsi(proxyServer.Value.Value.PszValue),
                    Marshal.PtrToStringAnsi(autoConfigUrl.Value.Value.PszValue)
                );
            }

            // The strings have already been copied into managed strings, so nothing kept in the
            // result points into these blocks.
            Marshal.FreeCoTaskMem(optionsPtr);
            Marshal.FreeCoTaskMem(optionListPtr);

            return settings;
        }

        /// <summary>
        /// No CharSet is given, so the runtime binds the ANSI form of the function, which matches
        /// reading the returned strings with PtrToStringAnsi.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetQueryOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, ref int lpdwBufferLength);

        [StructLayout(LayoutKind.Sequential)]
        private struct INTERNET_PER_CONN_OPTION
        {
            public int DwOption;
            public OptionValue Value;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct INTERNET_PER_CONN_OPTION_LIST
        {
            public int DwSize;
            public IntPtr PszConnection;
            public int DwOptionCount;
            public int DwOptionError;
            public IntPtr POptions;
        }

        /// <summary>
        /// Both fields start at offset 0, so the struct is pointer-sized and DwValue reads the low
        /// four bytes of the same storage on little-endian Windows.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct OptionValue
        {
            [FieldOffset(0)]
            public int DwValue;

            [FieldOffset(0)]
            public IntPtr PszValue;
        }
    }
}
