namespace NationalInstruments.Skyline.FileIngestion.FileIngestionMessages
{
    using System;

    /// <summary>The comparison of a query entry; each alias shares the value of its plain name.</summary>
    public enum QueryOperator
    {
        Equal = 0,
        NotEqual = 1,
        GreaterThan = 2,
        GreaterThanOrEqual = 3,
        LessThan = 4,
        LessThanOrEqual = 5,
        Contains = 6,
        DoesNotContain = 7,
        NotContains = DoesNotContain,
        EqualBson = Equal,
        NotEqualBson = NotEqual,
        GreaterThanBson = GreaterThan,
        GreaterThanOrEqualBson = GreaterThanOrEqual,
        LessThanBson = LessThan,
        LessThanOrEqualBson = LessThanOrEqual
    }

    /// <summary>A string comparison, on a named property when Key is set.</summary>
    public class StringQueryEntry
    {
        public string Key { get; set; }

        public QueryOperator Operation { get; set; }

        public string Value { get; set; }
    }

    /// <summary>An integer comparison; a positive Value64 takes precedence over Value.</summary>
    public class IntQueryEntry
    {
        public QueryOperator Operation { get; set; }

        public int Value { get; set; }

        public long Value64 { get; set; }
    }

    /// <summary>A date comparison.</summary>
    public class DateQueryEntry
    {
        public QueryOperator Operation { get; set; }

        public DateTime Value { get; set; }
    }
}
