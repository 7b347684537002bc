/*
 * Reads a stored clock layout preset from JSON whether it arrives as a number, a numeric string,
 * an enum name or null, and turns anything unreadable or undefined into Classic. Writing always
 * produces a number, and both directions pass through ClockLayoutRules.CoercePreset.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorroTia.Core.Models;

/// <summary>
/// 将持久化中的整数 / 字符串 / 缺失 / 非法值统一容错为合法枚举，
/// 并序列化为一致的数字形式，兼容旧数据中可能出现的字符串值。
/// </summary>
public sealed class ClockLayoutPresetJsonConverter : JsonConverter<ClockLayoutPreset>
{
    public override ClockLayoutPreset Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Number:
                // TryGetInt32 fails for fractions such as 1.5 or for values beyond int range, and
                // those fall to Classic.
                if (reader.TryGetInt32(out var number))
                {
                    return ClockLayoutRules.CoercePreset((ClockLayoutPreset)number);
                }

                return ClockLayoutPreset.Classic;

            case JsonTokenType.String:
                var text = reader.GetString();
                // Numeric text such as "2" is cast and coerced like a JSON number; only other text
                // is matched against enum names, case-insensitively.
                if (int.TryParse(text, out var numeric))
                {
                    return ClockLayoutRules.CoercePreset((ClockLayoutPreset)numeric);
                }

                if (Enum.TryParse<ClockLayoutPreset>(text, ignoreCase: true, out var named))
                {
                    return ClockLayoutRules.CoercePreset(named);
                }

                return ClockLayoutPreset.Classic;

            case JsonTokenType.Null:
                return ClockLayoutPreset.Classic;

            default:
                // Objects, arrays and booleans are skipped whole, so the reader ends on the
                // value's last token as Read requires.
                reader.Skip();
                return ClockLayoutPreset.Classic;
        }
    }

    public override void Write(
        Utf8JsonWriter writer,
        ClockLayoutPreset value,
        JsonSerializerOptions options)
    {
        writer.WriteNumberValue((int)ClockLayoutRules.CoercePreset(value));
    }
}
