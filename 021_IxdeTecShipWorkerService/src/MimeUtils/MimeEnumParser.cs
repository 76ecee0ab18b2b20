/*
 * Translates MIME descriptors into the program's own enumerations: a media-type string becomes a
 * MimeBasicType, a MimeKit ContentEncoding becomes a MimeEncoding, and a charset name becomes a
 * MimeCharset. The three static methods stand alone. None calls another, they keep no state, and
 * they can be called in any order. The two string-based methods compare against fixed literals, so
 * the result depends on the exact spelling the caller passes. A non-null input that matches
 * nothing does not throw. Instead it falls back to a catch-all value: Unknown, ENC_X_TOKEN or
 * CHARSET_US_ASCII. System.Linq supplies FirstOrDefault for the media-type split.
 */
using MimeKit;
using System.Linq;

namespace IxdeTec.Ship.Worker.Service.MimeUtils
{
    /// <summary>
    /// The class has no fields, so calls never interact and need no setup or ordering. Each mapping
    /// lives entirely in the branch structure of its method. Supporting a new input value means
    /// adding a case or branch here that names an existing member of the target enumeration.
    /// </summary>
    public static class MimeEnumParser
    {
        /// <summary>
        /// Classifies a media type by its top-level part only, so the subtype and any parameters
        /// never affect the result. Example: "Text/HTML; charset=utf-8" splits at the slash into
        /// "Text" and "HTML; charset=utf-8". The first piece lowercases to "text", and the switch
        /// returns MimeBasicType.Text. A value with several slashes, such as "a/b/c", is still
        /// judged only by the text before the first slash.
        /// </summary>
        public static MimeBasicType GetBasicMimeType(string mimeType)
        {
            // The null-conditional operators act only on the results of Split and FirstOrDefault,
            // so mimeType itself must not be null; a null argument makes the Split call throw
            // NullReferenceException. An empty mimeType yields the token "", and a string with no
            // slash, such as "video", is taken whole. ToLower follows the current culture, and
            // nothing is trimmed, so " text/plain" keeps its leading space and ends as Unknown.
            var basictype = mimeType.Split("/")?.FirstOrDefault()?.ToLower() ?? "";
            // Every case label is lowercase to match the lowercased token, and the whole token
            // must equal a label exactly. So "multipart" taken from "multipart/mixed" matches,
            // while a token such as "multi", "x-text" or "text " with a trailing space does not.
            switch (basictype)
            {
                case "text":
                    return MimeBasicType.Text;
                case "image":
                    return MimeBasicType.Image;
                case "audio":
                    return MimeBasicType.Audio;
                case "video":
                    return MimeBasicType.Video;
                case "application":
                    return MimeBasicType.Application;
                case "multipart":
                    return MimeBasicType.Multipart;
                // A "message/rfc822" type reaches this case because only the "message" part before
                // the slash is compared.
                case "message":
                    return MimeBasicType.Message;
                // Any top-level type not listed above lands here. That includes the empty token
                // from an empty argument and registered types absent from the switch, such as
                // "font" or "model". Unknown is therefore an ordinary return value, not a sign
                // that parsing failed.
                default:
                    return MimeBasicType.Unknown;
            }
        }

        /// <summary>
        /// Five MimeKit encodings map one-to-one onto named MimeEncoding members, and every other
        /// value collapses into a single catch-all. The mapping can be reversed only for those
        /// five. The method reads nothing but its argument and has no side effects.
        /// </summary>
        public static MimeEncoding GetEncoding(ContentEncoding encoding)
        {

            switch (encoding)
            {
                // SevenBit, EightBit and Binary each keep their own result, so a caller can still
                // tell these three apart even though none of them transforms the body bytes.
                case ContentEncoding.SevenBit:
                    return MimeEncoding.ENC_7BIT;
                case ContentEncoding.EightBit:
                    return MimeEncoding.ENC_8BIT;
                case ContentEncoding.Binary:
                    return MimeEncoding.ENC_BINARY;
                // QuotedPrintable and Base64 are the two transforming encodings with dedicated
                // results here. A caller that must decode the body can branch on these two
                // members.
                case ContentEncoding.QuotedPrintable:
                    return MimeEncoding.ENC_QUOTED_PRINTABLE;
                case ContentEncoding.Base64:
                    return MimeEncoding.ENC_BASE64;
                // ContentEncoding values without a case above, such as Default or UUEncode, land
                // here. So does any integer cast to ContentEncoding that names no member. All of
                // them return ENC_X_TOKEN, and the caller cannot tell from the result which one
                // was passed.
                default:
                    return MimeEncoding.ENC_X_TOKEN;
            }
        }

        /// <summary>
        /// Looks a charset name up in a long if/else-if scan and returns the MimeCharset of the
        /// branch whose literal equals it. A name that matches no literal returns CHARSET_US_ASCII.
        /// The scan is linear, so later names pay for every earlier comparison. Example: "cesu-8"
        /// fails the tests from "utf-8" through "bocu-1", sets CHARSET_CESU_8, then fails every
        /// test in the second chain and returns that value.
        /// </summary>
        public static MimeCharset GetMimeCharset(string charSet)
        {
            // Seeding the variable with CHARSET_US_ASCII makes it the fallback. Null compares
            // unequal to every literal under ==, so null, "" and every unlisted name leave this
            // value in place, and the method never throws for any charSet.
            var enumCharset = MimeCharset.CHARSET_US_ASCII;

            // String == in C# is an ordinal, case-sensitive comparison of the whole string, so
            // only the exact lowercase spelling matches. "UTF-8", "utf8" and "utf-8 " with a
            // trailing space all skip this branch and, matching nothing else, return
            // CHARSET_US_ASCII. Input must be lowercased and trimmed before the call to reach
            // these branches.
            if (charSet == "utf-8")
            {
                enumCharset = MimeCharset.CHARSET_UTF_8;
            }

            else if (charSet == "utf-16")
            {
                // Plain "utf-16" is a separate key from "utf-16be" and "utf-16le" below. Equality,
                // not prefix matching, decides, so reordering these branches would not change any
                // result.
                enumCharset = MimeCharset.CHARSET_UTF_16;
            }

            else if (charSet == "utf-16be")
            {
                enumCharset = MimeCharset.CHARSET_UTF_16BE;
            }

            else if (charSet == "utf-16le")
            {
                enumCharset = MimeCharset.CHARSET_UTF_16LE;
            }

            else if (charSet == "utf-32")
            {
                enumCharset = MimeCharset.CHARSET_UTF_32;
            }

            else if (charSet == "utf-32be")
            {
                enumCharset = MimeCharset.CHARSET_UTF_32BE;
            }

            else if (charSet == "utf-32le")
            {
                enumCharset = MimeCharset.CHARSET_UTF_32LE;
            }

            else if (charSet == "utf16_platformendian")
            {
                // These four names use underscores and no hyphen after "utf". A hyphenated
                // spelling such as "utf-16_platformendian" therefore matches none of them and
                // returns CHARSET_US_ASCII.
                enumCharset = MimeCharset.CHARSET_UTF16_PLATFORMENDIAN;
            }

            else if (charSet == "utf16_oppositeendian")
            {
                enumCharset = MimeCharset.CHARSET_UTF16_OPPOSITEENDIAN;
            }

            else if (charSet == "utf32_platformendian")
            {
                enumCharset = MimeCharset.CHARSET_UTF32_PLATFORMENDIAN;
            }

            else if (charSet == "utf32_oppositeendian")
            {
                enumCharset = MimeCharset.CHARSET_UTF32_OPPOSITEENDIAN;
            }

            else if (charSet == "utf-16be,version=1")
            {
                // The comma and parameter are part of the literal, and nothing splits or parses
                // them. "utf-16be,version=1" reaches this branch. "utf-16be, version=1" with a
                // space matches nothing. Plain "utf-16be" stops at its own earlier branch instead.
                enumCharset = MimeCharset.CHARSET_UTF_16BE_VERSION_1;
            }

            else if (charSet == "utf-16le,version=1")
            {
                enumCharset = MimeCharset.CHARSET_UTF_16LE_VERSION_1;
            }

            else if (charSet == "utf-16,version=1")
            {
                enumCharset = MimeCharset.CHARSET_UTF_16_VERSION_1;
            }

            else if (charSet == "utf-7")
            {
                enumCharset = MimeCharset.CHARSET_UTF_7;
            }

            else if (charSet == "imap-mailbox-name")
            {
                enumCharset = MimeCharset.CHARSET_IMAP_MAILBOX_NAME;
            }

            else if (charSet == "scsu")
            {
                enumCharset = MimeCharset.CHARSET_SCSU;
            }

            else if (charSet == "bocu-1")
            {
                enumCharset = MimeCharset.CHARSET_BOCU_1;
            }

            else if (charSet == "cesu-8")
            {
                enumCharset = MimeCharset.CHARSET_CESU_8;
            }

            else if (charSet == "iso-8859-1")
            {
                // Only this ISO 8859 entry uses the all-hyphen form. The others are spelled with
                // an underscore and a year, as in "iso-8859_10-1998". So "iso-8859-10" or
                // "iso-8859-15" match no branch and return CHARSET_US_ASCII.
                enumCharset = MimeCharset.CHARSET_ISO_8859_1;
            }

            else if (charSet == "us-ascii")
            {
                // Assigns the same value the method returns for unmatched names. The result alone
                // cannot show whether the input was "us-ascii" or an unlisted name.
                enumCharset = MimeCharset.CHARSET_US_ASCII;
            }

            else if (charSet == "gb18030")
            {
                enumCharset = MimeCharset.CHARSET_GB18030;
            }

            else if (charSet == "ibm-912_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_912_P100_1995;
            }

            else if (charSet == "ibm-913_p100-2000")
            {
                enumCharset = MimeCharset.CHARSET_IBM_913_P100_2000;
            }

            else if (charSet == "ibm-914_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_914_P100_1995;
            }

            else if (charSet == "ibm-915_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_915_P100_1995;
            }

            else if (charSet == "ibm-1089_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1089_P100_1995;
            }

            else if (charSet == "ibm-9005_x110-2007")
            {
                enumCharset = MimeCharset.CHARSET_IBM_9005_X110_2007;
            }

            else if (charSet == "ibm-813_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_813_P100_1995;
            }

            else if (charSet == "ibm-5012_p100-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_5012_P100_1999;
            }

            else if (charSet == "ibm-916_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_916_P100_1995;
            }

            else if (charSet == "ibm-920_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_920_P100_1995;
            }

            else if (charSet == "iso-8859_10-1998")
            {
                enumCharset = MimeCharset.CHARSET_ISO_8859_10_1998;
            }

            else if (charSet == "iso-8859_11-2001")
            {
                enumCharset = MimeCharset.CHARSET_ISO_8859_11_2001;
            }

            else if (charSet == "ibm-921_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_921_P100_1995;
            }

            else if (charSet == "iso-8859_14-1998")
            {
                enumCharset = MimeCharset.CHARSET_ISO_8859_14_1998;
            }

            else if (charSet == "ibm-923_p100-1998")
            {
                enumCharset = MimeCharset.CHARSET_IBM_923_P100_1998;
            }

            else if (charSet == "ibm-942_p12a-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_942_P12A_1999;
            }

            else if (charSet == "ibm-943_p15a-2003")
            {
                // Some code-page numbers appear more than once with different suffixes, here
                // "ibm-943_p15a-2003" and "ibm-943_p130-1999". Each full string is its own key, so
                // a bare "ibm-943" matches neither and falls back to CHARSET_US_ASCII.
                enumCharset = MimeCharset.CHARSET_IBM_943_P15A_2003;
            }

            else if (charSet == "ibm-943_p130-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_943_P130_1999;
            }

            else if (charSet == "ibm-33722_p12a_p12a-2004_u2")
            {
                enumCharset = MimeCharset.CHARSET_IBM_33722_P12A_P12A_2004_U2;
            }

            else if (charSet == "ibm-33722_p120-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_33722_P120_1999;
            }

            else if (charSet == "ibm-954_p101-2007")
            {
                enumCharset = MimeCharset.CHARSET_IBM_954_P101_2007;
            }

            else if (charSet == "ibm-1373_p100-2002")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1373_P100_2002;
            }

            else if (charSet == "windows-950-2000")
            {
                // The "windows-" names in this method all carry a trailing year segment. The bare
                // label "windows-950" matches nothing, and "windows-1252" has no branch at all, so
                // both return CHARSET_US_ASCII.
                enumCharset = MimeCharset.CHARSET_WINDOWS_950_2000;
            }

            else if (charSet == "ibm-950_p110-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_950_P110_1999;
            }

            else if (charSet == "ibm-1375_p100-2007")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1375_P100_2007;
            }

            else if (charSet == "ibm-5471_p100-2006")
            {
                enumCharset = MimeCharset.CHARSET_IBM_5471_P100_2006;
            }

            else if (charSet == "ibm-1386_p100-2001")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1386_P100_2001;
            }

            else if (charSet == "windows-936-2000")
            {
                enumCharset = MimeCharset.CHARSET_WINDOWS_936_2000;
            }

            else if (charSet == "ibm-1383_p110-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1383_P110_1999;
            }

            else if (charSet == "ibm-5478_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_5478_P100_1995;
            }

            else if (charSet == "ibm-964_p110-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_964_P110_1999;
            }

            else if (charSet == "ibm-949_p110-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_949_P110_1999;
            }

            else if (charSet == "ibm-949_p11a-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_949_P11A_1999;
            }

            else if (charSet == "ibm-970_p110_p110-2006_u2")
            {
                enumCharset = MimeCharset.CHARSET_IBM_970_P110_P110_2006_U2;
            }

            else if (charSet == "ibm-971_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_971_P100_1995;
            }

            else if (charSet == "ibm-1363_p11b-1998")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1363_P11B_1998;
            }

            else if (charSet == "ibm-1363_p110-1997")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1363_P110_1997;
            }

            else if (charSet == "windows-949-2000")
            {
                enumCharset = MimeCharset.CHARSET_WINDOWS_949_2000;
            }

            else if (charSet == "windows-874-2000")
            {
                enumCharset = MimeCharset.CHARSET_WINDOWS_874_2000;
            }

            else if (charSet == "ibm-874_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_874_P100_1995;
            }

            else if (charSet == "ibm-1162_p100-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1162_P100_1999;
            }

            else if (charSet == "ibm-437_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_437_P100_1995;
            }

            else if (charSet == "ibm-720_p100-1997")
            {
                enumCharset = MimeCharset.CHARSET_IBM_720_P100_1997;
            }

            else if (charSet == "ibm-737_p100-1997")
            {
                enumCharset = MimeCharset.CHARSET_IBM_737_P100_1997;
            }

            else if (charSet == "ibm-775_p100-1996")
            {
                enumCharset = MimeCharset.CHARSET_IBM_775_P100_1996;
            }

            else if (charSet == "ibm-850_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_850_P100_1995;
            }

            else if (charSet == "ibm-851_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_851_P100_1995;
            }

            else if (charSet == "ibm-852_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_852_P100_1995;
            }

            else if (charSet == "ibm-855_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_855_P100_1995;
            }

            else if (charSet == "ibm-856_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_856_P100_1995;
            }

            else if (charSet == "ibm-857_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_857_P100_1995;
            }

            else if (charSet == "ibm-858_p100-1997")
            {
                enumCharset = MimeCharset.CHARSET_IBM_858_P100_1997;
            }

            else if (charSet == "ibm-860_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_860_P100_1995;
            }

            else if (charSet == "ibm-861_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_861_P100_1995;
            }

            else if (charSet == "ibm-862_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_862_P100_1995;
            }

            else if (charSet == "ibm-863_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_863_P100_1995;
            }

            else if (charSet == "ibm-864_x110-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_864_X110_1999;
            }

            else if (charSet == "ibm-865_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_865_P100_1995;
            }

            else if (charSet == "ibm-866_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_866_P100_1995;
            }

            else if (charSet == "ibm-867_p100-1998")
            {
                enumCharset = MimeCharset.CHARSET_IBM_867_P100_1998;
            }

            else if (charSet == "ibm-868_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_868_P100_1995;
            }

            else if (charSet == "ibm-869_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_869_P100_1995;
            }

            else if (charSet == "ibm-878_p100-1996")
            {
                enumCharset = MimeCharset.CHARSET_IBM_878_P100_1996;
            }

            else if (charSet == "ibm-901_p100-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_901_P100_1999;
            }

            else if (charSet == "ibm-902_p100-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_902_P100_1999;
            }

            else if (charSet == "ibm-922_p100-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_922_P100_1999;
            }

            else if (charSet == "ibm-1168_p100-2002")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1168_P100_2002;
            }

            else if (charSet == "ibm-4909_p100-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_4909_P100_1999;
            }

            else if (charSet == "ibm-5346_p100-1998")
            {
                enumCharset = MimeCharset.CHARSET_IBM_5346_P100_1998;
            }

            else if (charSet == "ibm-5347_p100-1998")
            {
                enumCharset = MimeCharset.CHARSET_IBM_5347_P100_1998;
            }

            else if (charSet == "ibm-5348_p100-1997")
            {
                enumCharset = MimeCharset.CHARSET_IBM_5348_P100_1997;
            }

            else if (charSet == "ibm-5349_p100-1998")
            {
                enumCharset = MimeCharset.CHARSET_IBM_5349_P100_1998;
            }

            else if (charSet == "ibm-5350_p100-1998")
            {
                enumCharset = MimeCharset.CHARSET_IBM_5350_P100_1998;
            }

            else if (charSet == "ibm-9447_p100-2002")
            {
                enumCharset = MimeCharset.CHARSET_IBM_9447_P100_2002;
            }

            else if (charSet == "ibm-9448_x100-2005")
            {
                enumCharset = MimeCharset.CHARSET_IBM_9448_X100_2005;
            }

            else if (charSet == "ibm-9449_p100-2002")
            {
                enumCharset = MimeCharset.CHARSET_IBM_9449_P100_2002;
            }

            else if (charSet == "ibm-5354_p100-1998")
            {
                enumCharset = MimeCharset.CHARSET_IBM_5354_P100_1998;
            }

            else if (charSet == "ibm-1250_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1250_P100_1995;
            }

            else if (charSet == "ibm-1251_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1251_P100_1995;
            }

            else if (charSet == "ibm-1252_p100-2000")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1252_P100_2000;
            }

            else if (charSet == "ibm-1253_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1253_P100_1995;
            }

            else if (charSet == "ibm-1254_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1254_P100_1995;
            }

            else if (charSet == "ibm-1255_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1255_P100_1995;
            }

            else if (charSet == "ibm-5351_p100-1998")
            {
                enumCharset = MimeCharset.CHARSET_IBM_5351_P100_1998;
            }

            else if (charSet == "ibm-1256_p110-1997")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1256_P110_1997;
            }

            else if (charSet == "ibm-5352_p100-1998")
            {
                enumCharset = MimeCharset.CHARSET_IBM_5352_P100_1998;
            }

            else if (charSet == "ibm-1257_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1257_P100_1995;
            }

            else if (charSet == "ibm-5353_p100-1998")
            {
                enumCharset = MimeCharset.CHARSET_IBM_5353_P100_1998;
            }

            else if (charSet == "ibm-1258_p100-1997")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1258_P100_1997;
            }

            else if (charSet == "macos-0_2-10.2")
            {
                // The dot in these names is an ordinary character in the comparison, not a
                // separator, so "macos-0_2-10.2" must be passed exactly. The enumeration member
                // spells that dot as an underscore.
                enumCharset = MimeCharset.CHARSET_MACOS_0_2_10_2;
            }

            else if (charSet == "macos-6_2-10.4")
            {
                enumCharset = MimeCharset.CHARSET_MACOS_6_2_10_4;
            }

            else if (charSet == "macos-7_3-10.2")
            {
                enumCharset = MimeCharset.CHARSET_MACOS_7_3_10_2;
            }

            else if (charSet == "macos-29-10.2")
            {
                enumCharset = MimeCharset.CHARSET_MACOS_29_10_2;
            }

            else if (charSet == "macos-35-10.2")
            {
                enumCharset = MimeCharset.CHARSET_MACOS_35_10_2;
            }

            else if (charSet == "ibm-1051_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1051_P100_1995;
            }

            else if (charSet == "ibm-1276_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1276_P100_1995;
            }

            else if (charSet == "ibm-1006_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1006_P100_1995;
            }

            // This line starts a second if/else-if chain instead of continuing the first, so it
            // runs even after an earlier branch has matched. None of its literals repeats one from
            // the first chain, so it cannot overwrite an earlier result. For "utf-8", every
            // comparison below fails and CHARSET_UTF_8 survives to the return. A literal added
            // here that duplicated one above would make this chain's assignment win.
            if (charSet == "ibm-1098_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1098_P100_1995;
            }

            else if (charSet == "ibm-1124_p100-1996")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1124_P100_1996;
            }

            else if (charSet == "ibm-1125_p100-1997")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1125_P100_1997;
            }

            else if (charSet == "ibm-1129_p100-1997")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1129_P100_1997;
            }

            else if (charSet == "ibm-1131_p100-1997")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1131_P100_1997;
            }

            else if (charSet == "ibm-1133_p100-1997")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1133_P100_1997;
            }

            else if (charSet == "iso_2022,locale=ja,version=0")
            {
                // ISO-2022 names carry locale and version after commas and must arrive complete.
                // "ja" has versions 0 to 4, while "ko" and "zh" have only 0 and 1. So
                // "iso_2022,locale=ko,version=2", "iso_2022,locale=ja" without a version, or the
                // hyphenated "iso-2022-jp" all return CHARSET_US_ASCII.
                enumCharset = MimeCharset.CHARSET_ISO_2022_LOCALE_JA_VERSION_0;
            }

            else if (charSet == "iso_2022,locale=ja,version=1")
            {
                enumCharset = MimeCharset.CHARSET_ISO_2022_LOCALE_JA_VERSION_1;
            }

            else if (charSet == "iso_2022,locale=ja,version=2")
            {
                enumCharset = MimeCharset.CHARSET_ISO_2022_LOCALE_JA_VERSION_2;
            }

            else if (charSet == "iso_2022,locale=ja,version=3")
            {
                enumCharset = MimeCharset.CHARSET_ISO_2022_LOCALE_JA_VERSION_3;
            }

            else if (charSet == "iso_2022,locale=ja,version=4")
            {
                enumCharset = MimeCharset.CHARSET_ISO_2022_LOCALE_JA_VERSION_4;
            }

            else if (charSet == "iso_2022,locale=ko,version=0")
            {
                enumCharset = MimeCharset.CHARSET_ISO_2022_LOCALE_KO_VERSION_0;
            }

            else if (charSet == "iso_2022,locale=ko,version=1")
            {
                enumCharset = MimeCharset.CHARSET_ISO_2022_LOCALE_KO_VERSION_1;
            }

            else if (charSet == "iso_2022,locale=zh,version=0")
            {
                enumCharset = MimeCharset.CHARSET_ISO_2022_LOCALE_ZH_VERSION_0;
            }

            else if (charSet == "iso_2022,locale=zh,version=1")
            {
                enumCharset = MimeCharset.CHARSET_ISO_2022_LOCALE_ZH_VERSION_1;
            }

            else if (charSet == "hz")
            {
                enumCharset = MimeCharset.CHARSET_HZ;
            }

            else if (charSet == "iscii,version=0")
            {
                // ISCII entries run from "version=0" through "version=8", one literal each.
                // "iscii,version=9" or a bare "iscii" matches nothing and yields CHARSET_US_ASCII.
                enumCharset = MimeCharset.CHARSET_ISCII_VERSION_0;
            }

            else if (charSet == "iscii,version=1")
            {
                enumCharset = MimeCharset.CHARSET_ISCII_VERSION_1;
            }

            else if (charSet == "iscii,version=2")
            {
                enumCharset = MimeCharset.CHARSET_ISCII_VERSION_2;
            }

            else if (charSet == "iscii,version=3")
            {
                enumCharset = MimeCharset.CHARSET_ISCII_VERSION_3;
            }

            else if (charSet == "iscii,version=4")
            {
                enumCharset = MimeCharset.CHARSET_ISCII_VERSION_4;
            }

            else if (charSet == "iscii,version=5")
            {
                enumCharset = MimeCharset.CHARSET_ISCII_VERSION_5;
            }

            else if (charSet == "iscii,version=6")
            {
                enumCharset = MimeCharset.CHARSET_ISCII_VERSION_6;
            }

            else if (charSet == "iscii,version=7")
            {
                enumCharset = MimeCharset.CHARSET_ISCII_VERSION_7;
            }

            else if (charSet == "iscii,version=8")
            {
                enumCharset = MimeCharset.CHARSET_ISCII_VERSION_8;
            }

            else if (charSet == "lmbcs-1")
            {
                enumCharset = MimeCharset.CHARSET_LMBCS_1;
            }

            else if (charSet == "ibm-37_p100-1995")
            {
                // Each name from here on and its ",swaplfnl" counterpart further down are distinct
                // keys. "ibm-37_p100-1995" stops here. "ibm-37_p100-1995,swaplfnl" fails this
                // comparison because the whole string differs, and reaches its own later branch.
                enumCharset = MimeCharset.CHARSET_IBM_37_P100_1995;
            }

            else if (charSet == "ibm-273_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_273_P100_1995;
            }

            else if (charSet == "ibm-277_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_277_P100_1995;
            }

            else if (charSet == "ibm-278_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_278_P100_1995;
            }

            else if (charSet == "ibm-280_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_280_P100_1995;
            }

            else if (charSet == "ibm-284_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_284_P100_1995;
            }

            else if (charSet == "ibm-285_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_285_P100_1995;
            }

            else if (charSet == "ibm-290_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_290_P100_1995;
            }

            else if (charSet == "ibm-297_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_297_P100_1995;
            }

            else if (charSet == "ibm-420_x120-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_420_X120_1999;
            }

            else if (charSet == "ibm-424_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_424_P100_1995;
            }

            else if (charSet == "ibm-500_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_500_P100_1995;
            }

            else if (charSet == "ibm-803_p100-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_803_P100_1999;
            }

            else if (charSet == "ibm-838_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_838_P100_1995;
            }

            else if (charSet == "ibm-870_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_870_P100_1995;
            }

            else if (charSet == "ibm-871_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_871_P100_1995;
            }

            else if (charSet == "ibm-875_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_875_P100_1995;
            }

            else if (charSet == "ibm-918_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_918_P100_1995;
            }

            else if (charSet == "ibm-930_p120-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_930_P120_1999;
            }

            else if (charSet == "ibm-933_p110-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_933_P110_1995;
            }

            else if (charSet == "ibm-935_p110-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_935_P110_1999;
            }

            else if (charSet == "ibm-937_p110-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_937_P110_1999;
            }

            else if (charSet == "ibm-939_p120-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_939_P120_1999;
            }

            else if (charSet == "ibm-1025_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1025_P100_1995;
            }

            else if (charSet == "ibm-1026_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1026_P100_1995;
            }

            else if (charSet == "ibm-1047_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1047_P100_1995;
            }

            else if (charSet == "ibm-1097_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1097_P100_1995;
            }

            else if (charSet == "ibm-1112_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1112_P100_1995;
            }

            else if (charSet == "ibm-1122_p100-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1122_P100_1999;
            }

            else if (charSet == "ibm-1123_p100-1995")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1123_P100_1995;
            }

            else if (charSet == "ibm-1130_p100-1997")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1130_P100_1997;
            }

            else if (charSet == "ibm-1132_p100-1998")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1132_P100_1998;
            }

            else if (charSet == "ibm-1137_p100-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1137_P100_1999;
            }

            else if (charSet == "ibm-4517_p100-2005")
            {
                enumCharset = MimeCharset.CHARSET_IBM_4517_P100_2005;
            }

            else if (charSet == "ibm-1140_p100-1997")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1140_P100_1997;
            }

            else if (charSet == "ibm-1141_p100-1997")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1141_P100_1997;
            }

            else if (charSet == "ibm-1142_p100-1997")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1142_P100_1997;
            }

            else if (charSet == "ibm-1143_p100-1997")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1143_P100_1997;
            }

            else if (charSet == "ibm-1144_p100-1997")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1144_P100_1997;
            }

            else if (charSet == "ibm-1145_p100-1997")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1145_P100_1997;
            }

            else if (charSet == "ibm-1146_p100-1997")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1146_P100_1997;
            }

            else if (charSet == "ibm-1147_p100-1997")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1147_P100_1997;
            }

            else if (charSet == "ibm-1148_p100-1997")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1148_P100_1997;
            }

            else if (charSet == "ibm-1149_p100-1997")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1149_P100_1997;
            }

            else if (charSet == "ibm-1153_p100-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1153_P100_1999;
            }

            else if (charSet == "ibm-1154_p100-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1154_P100_1999;
            }

            else if (charSet == "ibm-1155_p100-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1155_P100_1999;
            }

            else if (charSet == "ibm-1156_p100-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1156_P100_1999;
            }

            else if (charSet == "ibm-1157_p100-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1157_P100_1999;
            }

            else if (charSet == "ibm-1158_p100-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1158_P100_1999;
            }

            else if (charSet == "ibm-1160_p100-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1160_P100_1999;
            }

            else if (charSet == "ibm-1164_p100-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1164_P100_1999;
            }

            else if (charSet == "ibm-1364_p110-2007")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1364_P110_2007;
            }

            else if (charSet == "ibm-1371_p100-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1371_P100_1999;
            }

            else if (charSet == "ibm-1388_p103-2001")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1388_P103_2001;
            }

            else if (charSet == "ibm-1390_p110-2003")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1390_P110_2003;
            }

            else if (charSet == "ibm-1399_p110-2003")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1399_P110_2003;
            }

            else if (charSet == "ibm-5123_p100-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_5123_P100_1999;
            }

            else if (charSet == "ibm-8482_p100-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_8482_P100_1999;
            }

            else if (charSet == "ibm-16684_p110-2003")
            {
                enumCharset = MimeCharset.CHARSET_IBM_16684_P110_2003;
            }

            else if (charSet == "ibm-4899_p100-1998")
            {
                enumCharset = MimeCharset.CHARSET_IBM_4899_P100_1998;
            }

            else if (charSet == "ibm-4971_p100-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_4971_P100_1999;
            }

            else if (charSet == "ibm-9067_x100-2005")
            {
                enumCharset = MimeCharset.CHARSET_IBM_9067_X100_2005;
            }

            else if (charSet == "ibm-12712_p100-1998")
            {
                enumCharset = MimeCharset.CHARSET_IBM_12712_P100_1998;
            }

            else if (charSet == "ibm-16804_x110-1999")
            {
                enumCharset = MimeCharset.CHARSET_IBM_16804_X110_1999;
            }

            else if (charSet == "ibm-37_p100-1995,swaplfnl")
            {
                enumCharset = MimeCharset.CHARSET_IBM_37_P100_1995_SWAPLFNL;
            }

            else if (charSet == "ibm-1047_p100-1995,swaplfnl")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1047_P100_1995_SWAPLFNL;
            }

            else if (charSet == "ibm-1140_p100-1997,swaplfnl")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1140_P100_1997_SWAPLFNL;
            }

            else if (charSet == "ibm-1142_p100-1997,swaplfnl")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1142_P100_1997_SWAPLFNL;
            }

            else if (charSet == "ibm-1143_p100-1997,swaplfnl")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1143_P100_1997_SWAPLFNL;
            }

            else if (charSet == "ibm-1144_p100-1997,swaplfnl")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1144_P100_1997_SWAPLFNL;
            }

            else if (charSet == "ibm-1145_p100-1997,swaplfnl")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1145_P100_1997_SWAPLFNL;
            }

            else if (charSet == "ibm-1146_p100-1997,swaplfnl")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1146_P100_1997_SWAPLFNL;
            }

            else if (charSet == "ibm-1147_p100-1997,swaplfnl")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1147_P100_1997_SWAPLFNL;
            }

            else if (charSet == "ibm-1148_p100-1997,swaplfnl")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1148_P100_1997_SWAPLFNL;
            }

            else if (charSet == "ibm-1149_p100-1997,swaplfnl")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1149_P100_1997_SWAPLFNL;
            }

            else if (charSet == "ibm-1153_p100-1999,swaplfnl")
            {
                enumCharset = MimeCharset.CHARSET_IBM_1153_P100_1999_SWAPLFNL;
            }

            else if (charSet == "ibm-12712_p100-1998,swaplfnl")
            {
                enumCharset = MimeCharset.CHARSET_IBM_12712_P100_1998_SWAPLFNL;
            }

            else if (charSet == "ibm-16804_x110-1999,swaplfnl")
            {
                enumCharset = MimeCharset.CHARSET_IBM_16804_X110_1999_SWAPLFNL;
            }

            else if (charSet == "ebcdic-xml-us")
            {
                enumCharset = MimeCharset.CHARSET_EBCDIC_XML_US;
            }

            // There is a single exit. Each literal occurs once across both chains, so the value
            // returned is the member from the branch whose literal equals charSet, or the US-ASCII
            // seed when none does.
            return enumCharset;
        }
    }
}
