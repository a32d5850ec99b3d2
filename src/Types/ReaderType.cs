/*
 * Closed set of reader models, built as static singletons through a private constructor. Each has
 * a short name, display names and the ApiType used to drive it. IdentifyReader maps a reader name
 * string to one of these by substring tests in a fixed order and returns Unknown when nothing
 * matches. The SAM, SC and ICC entries carry ApiType NONE and are named as filtered. NfcDevice
 * compares types by Shortname.
 */
using System;

namespace SelviTor.Types
{
    public sealed class ReaderType
    {
        public string Shortname { get; }
        public string Fullname { get; }
        public string Label { get; }

        public ApiType ApiType { get; }

        private ReaderType(string shortname, string fullname, string label, ApiType apiType)
        {
            Shortname = shortname;
            Fullname = fullname;
            Label = label;
            ApiType = apiType;
        }

        /// <summary>
        /// The first test that hits wins, so order matters. The SAM and SC tests are case-sensitive
        /// and run before every model test, so any name containing either string maps to a filtered
        /// entry. readerName must not be null, because Contains is called on it.
        /// </summary>
        public static ReaderType IdentifyReader(string readerName)
        {
            if (readerName.Contains("SAM"))
            {
                return SamModul;
            }

            if (readerName.Contains("SC"))
            {
                return SCModul;
            }
            

            // Model tests ignore case; for example, "acr1252u picc" matches Acr1252.
            if (readerName.Contains(Acr1252.Shortname, StringComparison.OrdinalIgnoreCase))
            {
                return Acr1252;
            }

            if (readerName.Contains(Acr1251.Shortname, StringComparison.OrdinalIgnoreCase))
            {
                return Acr1251;
            }

            if (readerName.Contains(Acr122.Shortname, StringComparison.OrdinalIgnoreCase))
            {
                return Acr122;
            }

            // Acr1255's Shortname is "acr1255U", so the name must include the trailing U, in any
            // case, to match.
            if (readerName.Contains(Acr1255.Shortname, StringComparison.OrdinalIgnoreCase))
            {
                return Acr1255;
            }

            if (readerName.Contains(Acr1552.Shortname, StringComparison.OrdinalIgnoreCase))
            {
                return Acr1552;
            }

            // ACR1581 names with "PICC" map to Acr1581, and other ACR1581 names with "ICC" map to
            // the filtered IccModul. PICC must be tested first because every name containing
            // "PICC" also contains "ICC"; both of these substring tests are case-sensitive.
            if (readerName.Contains(Acr1581.Shortname, StringComparison.OrdinalIgnoreCase) && readerName.Contains("PICC"))
            {
                return Acr1581;
            }

            if (readerName.Contains(Acr1581.Shortname, StringComparison.OrdinalIgnoreCase) && readerName.Contains("ICC"))
            {
                return IccModul;
            }
            
            // Must run before the SpringCard test, because "springcard" is contained in
            // "springcard-ccid-0" and would otherwise claim Puck Base names.
            if (readerName.Contains(SpringCardPuckBase.Shortname, StringComparison.OrdinalIgnoreCase))
            {
                return SpringCardPuckBase;
            }

            if (readerName.Contains(SpringCard.Shortname, StringComparison.OrdinalIgnoreCase))
            {
                return SpringCard;
            }

            if (readerName.Contains(OmniKey.Shortname, StringComparison.OrdinalIgnoreCase))
            {
                return OmniKey;
            }

            if (readerName.Contains(Pr533.Shortname, StringComparison.OrdinalIgnoreCase))
            {
                return Pr533;
            }

            if (readerName.Contains(Cherry.Shortname, StringComparison.OrdinalIgnoreCase))
            {
                return Cherry;
            }

            if (readerName.Contains(Feig.Shortname, StringComparison.OrdinalIgnoreCase))
            {
                return Feig;
            }

            if (readerName.Contains(DLogicUfrClassic.Shortname, StringComparison.OrdinalIgnoreCase))
            {
                return DLogicUfrClassic;
            }

            if (readerName.Contains(DLogicUfrNano.Shortname, StringComparison.OrdinalIgnoreCase))
            {
                return DLogicUfrNano;
            }

            if (readerName.Contains(DLogicUfrNanoOnline.Shortname, StringComparison.OrdinalIgnoreCase))
            {
                return DLogicUfrNanoOnline;
            }

            if (readerName.Contains(DLogicUfrXl.Shortname, StringComparison.OrdinalIgnoreCase))
            {
                return DLogicUfrXl;
            }

            // Reached when no test matches, for example a name with none of the short names in it.
            return Unknown;
        }

        /// <summary>
        /// Returns the fourteen model entries, leaving out SpringCardPuckBase, Feig, Unknown and
        /// the filtered SAM, SC and ICC entries. A new array is built on each call, so callers may
        /// change it.
        /// </summary>
        public static ReaderType[] AllSupportedReaderTypes()
        {
            return new[]
            {
                Acr1252, Acr1251, Acr122, Acr1255, Acr1552, Acr1581, SpringCard, OmniKey, Pr533, Cherry, DLogicUfrClassic, DLogicUfrNano, DLogicUfrNanoOnline, DLogicUfrXl
            };
        }

        /// <summary>
        /// Each property is initialised once, so each model is one shared instance. Types.ApiType
        /// is qualified because, inside this class, ApiType names the property rather than the
        /// enum.
        /// </summary>
        public static ReaderType Acr1252 { get; } = new("acr1252", "ACR1252U USB NFC Reader", "ACR1252U", Types.ApiType.PCSC);
        public static ReaderType Acr1251 { get; } = new("acr1251", "ACR1251U USB NFC Reader", "ACR1251U", Types.ApiType.PCSC);
        public static ReaderType Acr122 { get; } = new("acr122", "ACR122 USB NFC Reader", "ACR122", Types.ApiType.PCSC);
        public static ReaderType Acr1255 { get; } = new("acr1255U", "ACR1255U-J1 Secure Bluetooth NFC Reader", "ACR1255U-J1", Types.ApiType.PCSC);
        public static ReaderType Acr1552 { get; } = new("acr1552", "ACR1552U USB NFC Reader IV", "ACR1552U", Types.ApiType.PCSC);
        public static ReaderType Acr1581 { get; } = new("acr1581", "ACR1581U-C1 DualBoost III", "ACR1581U-C1", Types.ApiType.PCSC);
        public static ReaderType SpringCard { get; } = new("springcard", "Prox'N'Roll PC/SC", "Prox'N'Roll PC/SC", Types.ApiType.PCSC);
        public static ReaderType SpringCardPuckBase { get; } = new("springcard-ccid-0", "Puck Base PC/SC", "Puck Base PC/SC", Types.ApiType.PCSC);
        public static ReaderType OmniKey { get; } = new("omnikey", "OmniKey", "OmniKey", Types.ApiType.PCSC);
        public static ReaderType Pr533 { get; } = new("pr533", "D-Logic DL533R (NXP PR533)", "DL533R", Types.ApiType.PCSC);
        public static ReaderType Cherry { get; } = new("cherry", "Cherry GmbH CHERRY SECURE BOARD 1.0 0", "Cherry", Types.ApiType.PCSC);
        public static ReaderType Feig { get; } = new("feig", "FEIG CPR30pro", "FEIG", Types.ApiType.PCSC);
        public static ReaderType DLogicUfrClassic { get; } = new("d-logic-classic", "D-Logic uFR Classic", "uFR Classic", Types.ApiType.UFR);
        public static ReaderType DLogicUfrNano { get; } = new("d-logic-nano", "D-Logic uFR Nano", "uFR Nano", Types.ApiType.UFR);
        public static ReaderType DLogicUfrNanoOnline { get; } = new("d-logic-nano-online", "D-Logic uFR Nano Online", "uFR Nano Online", Types.ApiType.UFR);
        public static ReaderType DLogicUfrXl { get; } = new("d-logic-xl", "D-Logic uFR XL", "uFR XL", Types.ApiType.UFR);
        public static ReaderType Unknown { get; } = new("unknown", "Unknown Device", "Unknown Device", Types.ApiType.NONE);
        /// <summary>
        /// Filtered entries share ApiType NONE with Unknown and differ from it only in their names.
        /// </summary>
        public static ReaderType SamModul { get; } = new("sam","SAM Modul is filtered", "SAM Modul", Types.ApiType.NONE);
        public static ReaderType SCModul { get; } = new("SC", "SC Modul is filtered", "SC Modul", Types.ApiType.NONE);

        public static ReaderType IccModul { get; } = new("ICC", "ICC Modul is filtered", "ICC Modul", Types.ApiType.NONE);
    }
}
