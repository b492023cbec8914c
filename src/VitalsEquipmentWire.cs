/*
 * Splits text across fixed-size packet pages. Each page is a 12-byte header (revision, total
 * length and page index in BitConverter's byte order) followed by up to capacity minus 12 ASCII
 * bytes. Read rejects malformed pages and any text other than digits and commas. Assembly gathers
 * the pages of the newest revision and maps the joined text back through
 * CompatEquipmentRefs.MapText. EncodedText caches the outgoing mapped text.
 */
using System;
using System.Text;

namespace EtgMultiplayer {
    internal static class VitalsEquipmentWire {
        internal const int Size = 48;
        internal const int HeaderSize = 12;
        internal const int TextBytes = Size - HeaderSize;
        internal const int MaxTextBytes = 1024 * 1024;

        internal static int PageCount(string text, int capacity = Size) {
            int payload = capacity - HeaderSize;
            // Rounds up and never returns 0. With the default 36-byte payload, 80 characters need
            // 3 pages, and empty or null text still needs 1.
            return Math.Max(1, ((text == null ? 0 : text.Length) + payload - 1) / payload);
        }

        internal static void Write(byte[] packet, int offset, string text, uint revision, int page, int capacity = Size) {
            text = text ?? "";
            int payload = capacity - HeaderSize;
            int start = page * payload;
            // Clearing first zero-pads a short last page. page must be below PageCount, because
            // otherwise GetBytes gets a negative count; for 80 characters, page 2 starts at 72 and
            // copies 8.
            Array.Clear(packet, offset, capacity);
            Array.Copy(BitConverter.GetBytes(revision), 0, packet, offset, 4);
            Array.Copy(BitConverter.GetBytes(text.Length), 0, packet, offset + 4, 4);
            Array.Copy(BitConverter.GetBytes(page), 0, packet, offset + 8, 4);
            Encoding.ASCII.GetBytes(text, start, Math.Min(payload, text.Length - start),
                packet, offset + HeaderSize);
        }

        internal static Page Read(byte[] packet, int offset, int capacity = Size) {
            int payload = capacity - HeaderSize;
            uint revision = BitConverter.ToUInt32(packet, offset);
            int length = BitConverter.ToInt32(packet, offset + 4);
            int page = BitConverter.ToInt32(packet, offset + 8);
            if (length < 0 || length > MaxTextBytes || page < 0
                    || page >= Math.Max(1, (length + payload - 1) / payload)) return null;
            int used = Math.Min(payload, length - page * payload);
            for (int i = 0; i < used; i++) {
                byte ch = packet[offset + HeaderSize + i];
                // Only ',' (44) and '0' to '9' (48 to 57) pass, so a character that ASCII encoding
                // replaced with '?' makes the page fail.
                if (ch != 44 && (ch < 48 || ch > 57)) return null;
            }
            return new Page { revision = revision, length = length, index = page,
                text = Encoding.ASCII.GetString(packet, offset + HeaderSize, used), width = payload };
        }

        internal struct EncodedText {
            string local;
            internal string wire;
            CompatPickupWireMap catalog;

            /// <summary>
            /// A fresh struct given a null map and null text matches at once and returns a null
            /// wire.
            /// </summary>
            internal bool Matches(CompatPickupWireMap map, string text) {
                return ReferenceEquals(catalog, map) && local == text;
            }

            internal string Get(CompatPickupWireMap map, string text) {
                if (!Matches(map, text)) {
                    catalog = map;
                    local = text;
                    wire = CompatEquipmentRefs.MapText(map, text, true, false);
                }
                return wire;
            }
        }

        internal sealed class Page {
            internal uint revision;
            internal int length;
            internal int index;
            internal string text;
            internal int width;
        }

        internal sealed class Assembly {
            uint revision;
            int length;
            int width;
            string[] pages;
            int received;
            string complete;

            internal string Add(Page page, CompatPickupWireMap map) {
                if (pages == null || page.revision != revision) {
                    // Casting the uint difference to int handles wraparound. At revision 5, a page
                    // of revision 3 gives -2 and is dropped, while revision 0 after 0xFFFFFFFF
                    // counts as newer.
                    if (pages != null && (int)(page.revision - revision) <= 0) return null;
                    revision = page.revision;
                    length = page.length;
                    width = page.width;
                    pages = new string[Math.Max(1, (length + width - 1) / width)];
                    received = 0;
                    complete = null;
                }
                if (page.length != length || page.width != width) return null;
                // A repeated index is ignored, so received counts only distinct pages.
                if (pages[page.index] == null) {
                    pages[page.index] = page.text;
                    received++;
                    if (received == pages.Length)
                        complete = CompatEquipmentRefs.MapText(map, String.Concat(pages), false, false);
                }
                // Returns null until every page has arrived. After that, the same mapped text is
                // returned for each further page of that revision.
                return complete;
            }
        }
    }
}
