// Stand-in for a MongoDB server: filter matching, BSON ordering, sorting and projection, written for this project's tests and local runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MongoDB.Bson;

namespace NationalInstruments.Skyline.Stubs.MongoServer
{
    /// <summary>String comparison of a command's collation: strength 1 ignores case and accents, 2 ignores case.</summary>
    internal sealed class StringCollation
    {
        public static readonly StringCollation Simple = new StringCollation(0);

        private readonly int strength;

        private StringCollation(int strength)
        {
            this.strength = strength;
        }

        public static StringCollation From(BsonValue spec)
        {
            if (spec == null || !spec.IsBsonDocument || spec.AsBsonDocument.GetValue("locale", "simple").AsString == "simple")
                return Simple;
            // Only the strength field is read. Other collation options such as caseLevel,
            // caseFirst or numericOrdering are ignored, and every locale other than simple is
            // treated alike.
            return new StringCollation(spec.AsBsonDocument.GetValue("strength", 3).ToInt32());
        }

        public int Compare(string a, string b)
        {
            if (strength == 0)
                return string.CompareOrdinal(a, b);
            // The folded strings are compared by ordinal code points, not by ICU locale rules as
            // in MongoDB, so at strength 3 "A" sorts before "a" here, while MongoDB's default puts
            // lowercase first.
            int result = string.CompareOrdinal(RemoveDiacritics(a.ToLowerInvariant()), RemoveDiacritics(b.ToLowerInvariant()));
            if (result != 0 || strength == 1)
                return result;
            result = string.CompareOrdinal(a.ToLowerInvariant(), b.ToLowerInvariant());
            return result != 0 || strength == 2 ? result : string.CompareOrdinal(a, b);
        }

        private static string RemoveDiacritics(string text)
        {
            var builder = new StringBuilder(text.Length);
            foreach (char c in text.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    builder.Append(c);
            }
            return builder.ToString();
        }
    }

    /// <summary>Matching of documents against query filters, and the ordering of BSON values.</summary>
    internal static class Query
    {
        /// <summary>MongoDB's order of BSON types when values of different types are compared; numbers share one rank.</summary>
        private static readonly Dictionary<BsonType, int> TypeRanks = new Dictionary<BsonType, int>
        {
            { BsonType.MinKey, 1 }, { BsonType.Null, 2 }, { BsonType.Undefined, 2 }, { BsonType.Int32, 3 }, { BsonType.Int64, 3 },
            { BsonType.Double, 3 }, { BsonType.Decimal128, 3 }, { BsonType.String, 4 }, { BsonType.Symbol, 4 }, { BsonType.Document, 5 },
            { BsonType.Array, 6 }, { BsonType.Binary, 7 }, { BsonType.ObjectId, 8 }, { BsonType.Boolean, 9 }, { BsonType.DateTime, 10 },
            { BsonType.Timestamp, 11 }, { BsonType.RegularExpression, 12 }, { BsonType.MaxKey, 100 },
        };

        public static bool Matches(BsonDocument document, BsonDocument filter, StringCollation collation)
        {
            return filter.All(element => MatchesElement(document, element.Name, element.Value, collation));
        }

        public static bool IsOperatorDocument(BsonValue value)
        {
            return value.IsBsonDocument && value.AsBsonDocument.ElementCount > 0 && value.AsBsonDocument.GetElement(0).Name.StartsWith("$", StringComparison.Ordinal);
        }

        /// <summary>The values a dotted path reaches, descending into arrays of subdocuments; empty when the field is missing.</summary>
        public static List<BsonValue> Resolve(BsonValue value, string path)
        {
            var results = new List<BsonValue>();
            Resolve(value, path.Split('.'), 0, results);
            return results;
        }

        private static void Resolve(BsonValue value, string[] parts, int index, List<BsonValue> results)
        {
            if (index == parts.Length)
            {
                results.Add(value);
            }
            else if (value.IsBsonDocument)
            {
                if (value.AsBsonDocument.TryGetValue(parts[index], out BsonValue child))
                    Resolve(child, parts, index + 1, results);
            }
            else if (value.IsBsonArray)
            {
                BsonArray array = value.AsBsonArray;
                if (int.TryParse(parts[index], NumberStyles.None, CultureInfo.InvariantCulture, out int position) && position < array.Count)
                    Resolve(array[position], parts, index + 1, results);
                foreach (BsonValue item in array.Where(item => item.IsBsonDocument))
                    Resolve(item, parts, index, results);
            }
        }

        private static bool MatchesElement(BsonDocument document, string name, BsonValue value, StringCollation collation)
        {
            switch (name)
            {
                case "$and":
                    return value.AsBsonArray.All(clause => Matches(document, clause.AsBsonDocument, collation));
                case "$or":
                    return value.AsBsonArray.Any(clause => Matches(document, clause.AsBsonDocument, collation));
                case "$nor":
                    return !value.AsBsonArray.Any(clause => Matches(document, clause.AsBsonDocument, collation));
                case "$comment":
                    return true;
            }
            if (name.StartsWith("$", StringComparison.Ordinal))
                throw new CommandException(ErrorCode.BadValue, "unknown top level operator: " + name);
            return MatchesCondition(Resolve(document, name), value, collation);
        }

        /// <summary>Whether the values of one field satisfy a condition: an operator document or a value to equal.</summary>
        public static bool MatchesCondition(List<BsonValue> values, BsonValue condition, StringCollation collation)
        {
            if (!IsOperatorDocument(condition))
                return EqualsAny(values, condition, collation);
            BsonDocument operators = condition.AsBsonDocument;
            return operators.All(op => MatchesOperator(values, op.Name, op.Value, operators, collation));
        }

        private static bool MatchesOperator(List<BsonValue> values, string name, BsonValue operand, BsonDocument operators, StringCollation collation)
        {
            switch (name)
            {
                case "$eq":
                    return EqualsAny(values, operand, collation);
                case "$ne":
                    return !EqualsAny(values, operand, collation);
                case "$gt":
                    return CompareAny(values, operand, collation, result => result > 0);
                case "$gte":
                    return CompareAny(values, operand, collation, result => result >= 0);
                case "$lt":
                    return CompareAny(values, operand, collation, result => result < 0);
                case "$lte":
                    return CompareAny(values, operand, collation, result => result <= 0);
                case "$in":
                    return operand.AsBsonArray.Any(item => EqualsAny(values, item, collation));
                case "$nin":
                    return !operand.AsBsonArray.Any(item => EqualsAny(values, item, collation));
                case "$exists":
                    return values.Count > 0 == operand.ToBoolean();
                case "$regex":
                    string options = operators.GetValue("$options", "").AsString;
                    Regex regex = operand.IsBsonRegularExpression
                        ? ToRegex(operand.AsBsonRegularExpression.Pattern, operand.AsBsonRegularExpression.Options + options)
                        : ToRegex(operand.AsString, options);
                    return Candidates(values).Any(v => v.IsString && regex.IsMatch(v.AsString));
                case "$options":
                    return true;
                case "$not":
                    return !(operand.IsBsonRegularExpression ? EqualsAny(values, operand, collation) : MatchesCondition(values, operand.AsBsonDocument, collation));
                case "$size":
                    return values.Any(v => v.IsBsonArray && v.AsBsonArray.Count == operand.ToInt32());
                case "$all":
                    return operand.AsBsonArray.Count > 0 && operand.AsBsonArray.All(item => EqualsAny(values, item, collation));
                case "$elemMatch":
                    return values.Where(v => v.IsBsonArray).SelectMany(v => v.AsBsonArray).Any(item => IsOperatorDocument(operand)
                        ? MatchesCondition(new List<BsonValue> { item }, operand, collation)
                        : item.IsBsonDocument && Matches(item.AsBsonDocument, operand.AsBsonDocument, collation));
                default:
                    // Operators MongoDB supports but this switch lacks, such as $type, $mod and
                    // the bitwise and geospatial ones, fail here as unknown.
                    throw new CommandException(ErrorCode.BadValue, "unknown operator: " + name);
            }
        }

        /// <summary>Equality as a query sees it: a null matches a missing field, an array matches by any element, a regex matches strings.</summary>
        private static bool EqualsAny(List<BsonValue> values, BsonValue target, StringCollation collation)
        {
            if (target.IsBsonRegularExpression)
            {
                Regex regex = ToRegex(target.AsBsonRegularExpression.Pattern, target.AsBsonRegularExpression.Options);
                return Candidates(values).Any(v => v.IsString ? regex.IsMatch(v.AsString) : v.Equals(target));
            }
            return (target.IsBsonNull && values.Count == 0) || Candidates(values).Any(v => AreEqual(v, target, collation));
        }

        /// <summary>Comparison operators only match values of the same type rank (numbers with numbers, and so on).</summary>
        private static bool CompareAny(List<BsonValue> values, BsonValue operand, StringCollation collation, Func<int, bool> accept)
        {
            return Candidates(values).Any(v => Rank(v) == Rank(operand) && accept(Compare(v, operand, collation)));
        }

        /// <summary>The values themselves, then the elements of those that are arrays.</summary>
        private static IEnumerable<BsonValue> Candidates(List<BsonValue> values)
        {
            return values.Concat(values.Where(v => v.IsBsonArray).SelectMany(v => v.AsBsonArray));
        }

        private static Regex ToRegex(string pattern, string options)
        {
            var regexOptions = RegexOptions.CultureInvariant;
            foreach (char option in options)
            {
                // .NET Regex syntax stands in for PCRE, so some patterns behave differently, and
                // option letters other than i, m, s and x add no option here.
                regexOptions |= option switch
                {
                    'i' => RegexOptions.IgnoreCase,
                    'm' => RegexOptions.Multiline,
                    's' => RegexOptions.Singleline,
                    'x' => RegexOptions.IgnorePatternWhitespace,
                    _ => RegexOptions.None,
                };
            }
            return new Regex(pattern, regexOptions);
        }

        private static int Rank(BsonValue value)
        {
            return TypeRanks.TryGetValue(value.BsonType, out int rank) ? rank : 50;
        }

        public static bool AreEqual(BsonValue a, BsonValue b, StringCollation collation)
        {
            return Compare(a, b, collation) == 0;
        }

        public static int Compare(BsonValue a, BsonValue b, StringCollation collation)
        {
            int result = Rank(a).CompareTo(Rank(b));
            if (result != 0)
                return result;
            switch (a.BsonType)
            {
                case BsonType.Int32:
                case BsonType.Int64:
                case BsonType.Double:
                case BsonType.Decimal128:
                    return CompareNumbers(a, b);
                case BsonType.String:
                case BsonType.Symbol:
                    return collation.Compare(a.IsString ? a.AsString : a.ToString(), b.IsString ? b.AsString : b.ToString());
                case BsonType.Document:
                    BsonDocument x = a.AsBsonDocument, y = b.AsBsonDocument;
                    for (int i = 0; i < Math.Min(x.ElementCount, y.ElementCount) && result == 0; i++)
                    {
                        result = Rank(x.GetElement(i).Value).CompareTo(Rank(y.GetElement(i).Value));
                        result = result != 0 ? result : string.CompareOrdinal(x.GetElement(i).Name, y.GetElement(i).Name);
                        result = result != 0 ? result : Compare(x.GetElement(i).Value, y.GetElement(i).Value, collation);
                    }
                    return result != 0 ? result : x.ElementCount.CompareTo(y.ElementCount);
                case BsonType.Array:
                    BsonArray p = a.AsBsonArray, q = b.AsBsonArray;
                    for (int i = 0; i < Math.Min(p.Count, q.Count) && result == 0; i++)
                        result = Compare(p[i], q[i], collation);
                    return result != 0 ? result : p.Count.CompareTo(q.Count);
                case BsonType.Binary:
                    byte[] m = a.AsBsonBinaryData.Bytes, n = b.AsBsonBinaryData.Bytes;
                    result = m.Length.CompareTo(n.Length);
                    result = result != 0 ? result : a.AsBsonBinaryData.SubType.CompareTo(b.AsBsonBinaryData.SubType);
                    return result != 0 ? result : m.AsSpan().SequenceCompareTo(n);
                case BsonType.ObjectId:
                    return a.AsObjectId.CompareTo(b.AsObjectId);
                case BsonType.Boolean:
                    return a.AsBoolean.CompareTo(b.AsBoolean);
                case BsonType.DateTime:
                    return a.AsBsonDateTime.MillisecondsSinceEpoch.CompareTo(b.AsBsonDateTime.MillisecondsSinceEpoch);
                case BsonType.Timestamp:
                    return a.AsBsonTimestamp.Value.CompareTo(b.AsBsonTimestamp.Value);
                case BsonType.RegularExpression:
                    result = string.CompareOrdinal(a.AsBsonRegularExpression.Pattern, b.AsBsonRegularExpression.Pattern);
                    return result != 0 ? result : string.CompareOrdinal(a.AsBsonRegularExpression.Options, b.AsBsonRegularExpression.Options);
                default:
                    // Other types of one rank, such as JavaScript code, compare as equal here,
                    // whereas MongoDB orders them by content.
                    return 0;
            }
        }

        private static int CompareNumbers(BsonValue a, BsonValue b)
        {
            if (a.IsDecimal128 || b.IsDecimal128)
            {
                try
                {
                    return a.ToDecimal().CompareTo(b.ToDecimal());
                }
                catch (OverflowException)
                {
                    return a.ToDouble().CompareTo(b.ToDouble());
                }
            }
            if (a.IsDouble || b.IsDouble)
                return a.ToDouble().CompareTo(b.ToDouble());
            return a.ToInt64().CompareTo(b.ToInt64());
        }

        /// <summary>Stable sort by a sort specification; an array field sorts by its least (ascending) or greatest (descending) element.</summary>
        public static List<BsonDocument> Sort(IEnumerable<BsonDocument> documents, BsonDocument sort, StringCollation collation)
        {
            if (sort == null || sort.ElementCount == 0)
                return documents.ToList();
            // Any nonzero number counts by its sign here, so 5 sorts ascending and -0.5
            // descending, and a $meta document such as a text-score sort, which MongoDB accepts,
            // is rejected.
            if (sort.Any(key => !key.Value.IsNumeric || key.Value.ToDouble() == 0))
                throw new CommandException(ErrorCode.BadValue, "$sort key ordering must be 1 (for ascending) or -1 (for descending)");
            var keys = sort.Select(key => (Path: key.Name, Direction: key.Value.ToDouble() < 0 ? -1 : 1)).ToList();
            var comparer = Comparer<BsonValue[]>.Create((x, y) =>
            {
                int result = 0;
                for (int i = 0; i < keys.Count && result == 0; i++)
                    result = Compare(x[i], y[i], collation) * keys[i].Direction;
                return result;
            });
            return documents.Select(document => (Document: document, Keys: keys.Select(key => SortKey(document, key.Path, key.Direction, collation)).ToArray()))
                .OrderBy(item => item.Keys, comparer).Select(item => item.Document).ToList();
        }

        private static BsonValue SortKey(BsonDocument document, string path, int direction, StringCollation collation)
        {
            BsonValue best = null;
            foreach (BsonValue value in Resolve(document, path).SelectMany(value => value.IsBsonArray ? value.AsBsonArray : new BsonArray { value }))
            {
                if (best == null || Compare(value, best, collation) * direction < 0)
                    best = value;
            }
            return best ?? BsonNull.Value;
        }

        /// <summary>Applies a find projection: inclusion or exclusion of (dotted) fields, and "$path" references.</summary>
        public static BsonDocument Project(BsonDocument document, BsonDocument projection)
        {
            if (projection == null || projection.ElementCount == 0)
                return document;
            var tree = new BsonDocument();
            var references = new List<BsonElement>();
            bool inclusion = false;
            foreach (BsonElement element in projection)
            {
                if (element.Value.IsString && element.Value.AsString.StartsWith("$", StringComparison.Ordinal))
                {
                    references.Add(element);
                    inclusion = true;
                    continue;
                }
                // Projection operators MongoDB supports, such as $slice, $elemMatch and $meta, are
                // rejected here.
                if (!element.Value.IsNumeric && !element.Value.IsBoolean)
                    throw new CommandException(ErrorCode.BadValue, "Unsupported projection option: " + element);
                // Mixing inclusion and exclusion of fields other than _id raises no error here,
                // unlike MongoDB, which rejects such a projection; any single inclusion makes the
                // whole projection one of inclusion.
                inclusion |= element.Name != "_id" && element.Value.ToBoolean();
                BsonDocument node = tree;
                string[] parts = element.Name.Split('.');
                foreach (string part in parts.Take(parts.Length - 1))
                {
                    if (!node.TryGetValue(part, out BsonValue next) || !next.IsBsonDocument)
                        node[part] = next = new BsonDocument();
                    node = next.AsBsonDocument;
                }
                node[parts[^1]] = element.Value.ToBoolean();
            }
            if (inclusion && !tree.Contains("_id"))
                tree.InsertAt(0, new BsonElement("_id", true));
            BsonDocument result = ProjectNode(document, tree, inclusion);
            foreach (BsonElement reference in references)
            {
                List<BsonValue> values = Resolve(document, reference.Value.AsString.Substring(1));
                // Only the first value reached is kept, so with {a: [{b: 1}, {b: 2}]} the
                // reference "$a.b" gives 1 here, where MongoDB gives the array [1, 2].
                if (values.Count > 0)
                    result[reference.Name] = values[0];
            }
            return result;
        }

        private static BsonDocument ProjectNode(BsonDocument document, BsonDocument tree, bool inclusion)
        {
            var result = new BsonDocument();
            foreach (BsonElement element in document)
            {
                if (!tree.TryGetValue(element.Name, out BsonValue node))
                {
                    if (!inclusion)
                        result.Add(element);
                }
                else if (node.IsBoolean)
                {
                    if (node.AsBoolean)
                        result.Add(element);
                }
                else if (element.Value.IsBsonDocument)
                {
                    result.Add(element.Name, ProjectNode(element.Value.AsBsonDocument, node.AsBsonDocument, inclusion));
                }
                else if (element.Value.IsBsonArray)
                {
                    result.Add(element.Name, new BsonArray(element.Value.AsBsonArray.Where(item => item.IsBsonDocument || !inclusion)
                        .Select(item => item.IsBsonDocument ? ProjectNode(item.AsBsonDocument, node.AsBsonDocument, inclusion) : item)));
                }
                else if (!inclusion)
                {
                    result.Add(element);
                }
            }
            return result;
        }
    }
}
