// Stand-in for a MongoDB server: update operators, replacements and upsert documents, written for this project's tests and local runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MongoDB.Bson;

namespace NationalInstruments.Skyline.Stubs.MongoServer
{
    /// <summary>Applies update documents to copies of stored documents; stored documents are never changed in place.</summary>
    internal static class Update
    {
        public static bool IsOperatorUpdate(BsonDocument update)
        {
            return update.ElementCount > 0 && update.GetElement(0).Name.StartsWith("$", StringComparison.Ordinal);
        }

        /// <summary>Returns the updated copy of a document: operators applied, or the replacement keeping the original _id.</summary>
        public static BsonDocument Apply(BsonDocument original, BsonDocument update, bool isInsert)
        {
            BsonDocument result;
            if (IsOperatorUpdate(update))
            {
                result = original.DeepClone().AsBsonDocument;
                // Operators are applied one after another in document order, so a path named by
                // two operators is changed twice in this stub, whereas MongoDB rejects such an
                // update as a conflict.
                foreach (BsonElement op in update)
                {
                    foreach (BsonElement field in op.Value.AsBsonDocument)
                        ApplyOperator(result, op.Name, field.Name, field.Value, isInsert);
                }
            }
            else
            {
                result = original.Contains("_id") ? new BsonDocument("_id", original["_id"]) : new BsonDocument();
                foreach (BsonElement element in update)
                {
                    if (element.Name.StartsWith("$", StringComparison.Ordinal))
                        throw new CommandException(ErrorCode.BadValue, "The dollar ($) prefixed field '" + element.Name + "' is not allowed in a replacement");
                    result[element.Name] = element.Value.DeepClone();
                }
            }
            if (!isInsert && original.Contains("_id") && !(result.Contains("_id") && Query.AreEqual(original["_id"], result["_id"], StringCollation.Simple)))
                throw new CommandException(ErrorCode.ImmutableField, "Performing an update on the path '_id' would modify the immutable field '_id'");
            return result;
        }

        /// <summary>The document an upsert inserts: the filter's equality conditions, then the update applied as an insert.</summary>
        public static BsonDocument Upsert(BsonDocument filter, BsonDocument update)
        {
            var seed = new BsonDocument();
            AddEqualities(seed, filter);
            if (IsOperatorUpdate(update))
                return WithIdFirst(Apply(seed, update, true));
            BsonDocument result = Apply(new BsonDocument(), update, true);
            if (!result.Contains("_id") && seed.Contains("_id"))
                result.InsertAt(0, new BsonElement("_id", seed["_id"]));
            return WithIdFirst(result);
        }

        /// <summary>Puts _id first in a document to be inserted, generating an ObjectId when it has none.</summary>
        public static BsonDocument WithIdFirst(BsonDocument document)
        {
            BsonValue id = document.Contains("_id") ? document["_id"] : ObjectId.GenerateNewId();
            if (document.IndexOfName("_id") != 0)
            {
                document.Remove("_id");
                document.InsertAt(0, new BsonElement("_id", id));
            }
            return document;
        }

        private static void AddEqualities(BsonDocument seed, BsonDocument filter)
        {
            foreach (BsonElement element in filter)
            {
                if (element.Name == "$and")
                {
                    foreach (BsonValue clause in element.Value.AsBsonArray)
                        AddEqualities(seed, clause.AsBsonDocument);
                }
                else if (!element.Name.StartsWith("$", StringComparison.Ordinal) && !element.Value.IsBsonRegularExpression)
                {
                    if (!Query.IsOperatorDocument(element.Value))
                        Set(seed, element.Name, element.Value.DeepClone());
                    else if (element.Value.AsBsonDocument.TryGetValue("$eq", out BsonValue value))
                        Set(seed, element.Name, value.DeepClone());
                }
            }
        }

        private static void ApplyOperator(BsonDocument document, string op, string path, BsonValue operand, bool isInsert)
        {
            // Positional parts such as $ and $[] are not resolved in this stub, unlike MongoDB,
            // which applies them to matched or all array elements; here they are looked up as
            // plain names.
            BsonValue current = Get(document, path);
            switch (op)
            {
                case "$set":
                    Set(document, path, operand.DeepClone());
                    break;
                case "$setOnInsert":
                    if (isInsert)
                        Set(document, path, operand.DeepClone());
                    break;
                case "$unset":
                    Remove(document, path);
                    break;
                case "$inc":
                    if (!operand.IsNumeric || (current != null && !current.IsNumeric))
                        throw new CommandException(ErrorCode.TypeMismatch, "Cannot apply $inc to a value of non-numeric type");
                    Set(document, path, current == null ? operand : Add(current, operand));
                    break;
                case "$rename":
                    if (current != null)
                    {
                        Remove(document, path);
                        Set(document, operand.AsString, current);
                    }
                    break;
                case "$push":
                case "$addToSet":
                    BsonArray array = ArrayAt(current, path);
                    // Only $each is read, so for $push the $slice, $sort and $position modifiers
                    // beside it are ignored in this stub, unlike MongoDB, which applies them to
                    // the array.
                    bool each = operand.IsBsonDocument && operand.AsBsonDocument.Contains("$each");
                    foreach (BsonValue item in each ? operand["$each"].AsBsonArray : new BsonArray { operand })
                    {
                        if (op == "$push" || !array.Any(existing => Query.AreEqual(existing, item, StringCollation.Simple)))
                            array.Add(item.DeepClone());
                    }
                    Set(document, path, array);
                    break;
                case "$pull":
                    if (current != null)
                        Set(document, path, new BsonArray(ArrayAt(current, path).Where(item => !PullMatches(item, operand))));
                    break;
                // $mul, $min, $max, $currentDate, $pop, $pullAll and $bit end here and fail in
                // this stub, whereas MongoDB supports them.
                default:
                    throw new CommandException(ErrorCode.FailedToParse, "Unknown modifier: " + op);
            }
        }

        private static bool PullMatches(BsonValue item, BsonValue condition)
        {
            if (Query.IsOperatorDocument(condition))
                return Query.MatchesCondition(new List<BsonValue> { item }, condition, StringCollation.Simple);
            if (condition.IsBsonDocument)
                return item.IsBsonDocument && Query.Matches(item.AsBsonDocument, condition.AsBsonDocument, StringCollation.Simple);
            return Query.AreEqual(item, condition, StringCollation.Simple);
        }

        private static BsonArray ArrayAt(BsonValue current, string path)
        {
            if (current != null && !current.IsBsonArray)
                throw new CommandException(ErrorCode.BadValue, "The field '" + path + "' must be an array but is of type " + current.BsonType);
            return current == null ? new BsonArray() : current.AsBsonArray;
        }

        /// <summary>Sum keeping MongoDB's result type: decimal, else double, else int64 when either is or it overflows int32.</summary>
        private static BsonValue Add(BsonValue a, BsonValue b)
        {
            if (a.IsDecimal128 || b.IsDecimal128)
                return new BsonDecimal128(a.ToDecimal() + b.ToDecimal());
            if (a.IsDouble || b.IsDouble)
                return new BsonDouble(a.ToDouble() + b.ToDouble());
            long sum = a.ToInt64() + b.ToInt64();
            return a.IsInt64 || b.IsInt64 || sum < int.MinValue || sum > int.MaxValue ? new BsonInt64(sum) : new BsonInt32((int)sum);
        }

        /// <summary>The value at a dotted path (numeric parts index arrays), or null when there is none.</summary>
        public static BsonValue Get(BsonDocument document, string path)
        {
            BsonValue current = document;
            foreach (string part in path.Split('.'))
                current = current == null ? null : Child(current, part);
            return current;
        }

        /// <summary>Sets the value at a dotted path, creating subdocuments on the way.</summary>
        public static void Set(BsonDocument document, string path, BsonValue value)
        {
            string[] parts = path.Split('.');
            BsonValue container = document;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                BsonValue next = Child(container, parts[i]);
                // A null along the path is replaced by a new subdocument in this stub, whereas
                // MongoDB refuses to create a field inside null with a PathNotViable error.
                if (next == null || next.IsBsonNull)
                    SetChild(container, parts[i], next = new BsonDocument());
                else if (!next.IsBsonDocument && !next.IsBsonArray)
                    throw new CommandException(ErrorCode.PathNotViable, "Cannot create field '" + parts[i + 1] + "' in element {" + parts[i] + ": " + next + "}");
                container = next;
            }
            SetChild(container, parts[^1], value);
        }

        private static void Remove(BsonDocument document, string path)
        {
            int dot = path.LastIndexOf('.');
            BsonValue container = dot < 0 ? document : Get(document, path.Substring(0, dot));
            string name = path.Substring(dot + 1);
            if (container != null && container.IsBsonDocument)
                container.AsBsonDocument.Remove(name);
            else if (container != null && container.IsBsonArray && Child(container, name) != null)
                SetChild(container, name, BsonNull.Value);
        }

        private static BsonValue Child(BsonValue container, string name)
        {
            if (container.IsBsonDocument)
                return container.AsBsonDocument.TryGetValue(name, out BsonValue value) ? value : null;
            if (container.IsBsonArray && int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out int index) && index < container.AsBsonArray.Count)
                return container.AsBsonArray[index];
            return null;
        }

        private static void SetChild(BsonValue container, string name, BsonValue value)
        {
            if (container.IsBsonDocument)
            {
                container.AsBsonDocument[name] = value;
                return;
            }
            if (!int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out int index))
                throw new CommandException(ErrorCode.PathNotViable, "Cannot create field '" + name + "' in an array");
            BsonArray array = container.AsBsonArray;
            while (array.Count <= index)
                array.Add(BsonNull.Value);
            array[index] = value;
        }
    }
}
