using System;
using System.Buffers.Binary;
using System.Globalization;

namespace Utility
{
    /// <summary>
    /// The numbers that the scripts and the validator look up.
    /// </summary>
    public static class ConstantLookup
    {
        public static int et(int n)
        {
            return n switch
            {
                0 => 1,
                1 => 0,
                2 => 2,
                3 => 4,
                4 => 6,
                5 => 100,
                7 => 3,
                8 => 202,
                9 => 201,
                10 => 3,
                11 => 8,
                12 => 1,
                13 => 200,
                14 => 8,
                15 => 7,
                17 => 5,
                18 => 5,
                19 => 4,
                20 => 3,
                21 => 2,
                22 => 3,
                23 => 6,
                24 => 1,
                25 => 255,
                26 => 204,
                27 => 9,
                28 => 10,
                _ => throw new ArgumentOutOfRangeException(nameof(n)),
            };
        }
    }

    /// <summary>
    /// Gives the token that stands for a hidden text: it is made from the number alone, holds no
    /// text and decodes nothing, so every caller that asks for the same number meets on it.
    /// </summary>
    public static class LiteralResolver
    {
        public static string eq(int n)
        {
            return "#" + n.ToString(CultureInfo.InvariantCulture);
        }
    }

    public static class Conversion
    {
        /// <summary>
        /// Two bytes, high byte first.
        /// </summary>
        public static byte[] ToBigEndianByteArray(ushort value)
        {
            var bytes = new byte[2];
            BinaryPrimitives.WriteUInt16BigEndian(bytes, value);
            return bytes;
        }
    }

    /// <summary>
    /// The id and short name of a feature.
    /// </summary>
    public class FeatureNames
    {
        public FeatureNames(string featureId, string shortName)
        {
            this.FeatureId = featureId;
            this.ShortName = shortName;
        }

        public string FeatureId { get; }

        public string ShortName { get; }
    }

    /// <summary>
    /// The LumiStep feature's names: its id and the names of its data items.
    /// </summary>
    public class LumiStepNames : FeatureNames
    {
        public LumiStepNames() : base("LumiStep", "LumiStep")
        {
        }

        public string Enabled => "Enabled";

        public string DimPeriod => "DimPeriod";

        public string DimLevel => "DimLevel";

        public string Scenes => "Scenes";
    }

    public static class FeatureSet
    {
        public static readonly LumiStepNames LumiStep = new LumiStepNames();
    }
}

namespace Utils
{
    public static class Constants
    {
        /// <summary>
        /// The Xi LP mode of the drivers; positive turns LumiStep on by default.
        /// </summary>
        public const int XiLuoLpMode = 1;
    }
}
