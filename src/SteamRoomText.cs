/*
 * Removes control characters, surrogates and angle and square brackets from text, keeps characters
 * until their UTF-8 size would pass maxBytes, then trims whitespace; null gives an empty string.
 */
using System.Text;

namespace EtgMultiplayer
{
    public static class SteamRoomText
    {
        public static string Clean(string value, int maxBytes)
        {
            StringBuilder builder = new StringBuilder();
            int bytes = 0;
            string raw = value ?? "";
            for (int index = 0; index < raw.Length; index++)
            {
                char symbol = raw[index];
                if (char.IsControl(symbol) || char.IsSurrogate(symbol) ||
                    symbol == '<' || symbol == '>' || symbol == '[' ||
                    symbol == ']')
                    continue;
                // Each char costs 1-3 UTF-8 bytes; surrogates were dropped, so 3 is the maximum.
                int cost = symbol <= 0x7f ? 1 : symbol <= 0x7ff ? 2 : 3;
                if (bytes + cost > maxBytes) break;
                builder.Append(symbol);
                bytes += cost;
            }
            return builder.ToString().Trim();
        }
    }
}
