// Stand-in for the framework's audit-trail messages: entries and entry types sent to the audit
// trail service's queue.
using System;
using System.Collections.Generic;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.AuditTrailMessages
{
    public class AuditEntry
    {
        public AuditEntry()
        {
        }

        public AuditEntry(DateTime timestamp, string type, string subType)
        {
            Timestamp = timestamp;
            Type = type;
            SubType = subType;
        }

        public DateTime Timestamp { get; set; }

        public string Type { get; set; }

        public string SubType { get; set; }

        public string Originator { get; set; }

        public string UserName { get; set; }

        public string Detail { get; set; }

        public string Str1 { get; set; }

        public string Str2 { get; set; }

        public string Str3 { get; set; }

        public string Str4 { get; set; }

        public int Int1 { get; set; }

        public int Int2 { get; set; }

        public int Int3 { get; set; }
    }

    public class AuditTypeEntry
    {
        public string ShortName { get; set; }
    }

    /// <summary>
    /// Adds entries to the audit trail.
    /// </summary>
    public class AuditAddRoutedMessage : RoutedMessage
    {
        public const string AuditTrailService = "AuditTrail";

        public AuditAddRoutedMessage()
        {
        }

        public AuditAddRoutedMessage(List<AuditEntry> entries)
        {
            Entries = entries;
        }

        public List<AuditEntry> Entries { get; set; }

        public override string DestinationService => AuditTrailService;
    }

    /// <summary>
    /// Makes a type of audit entry known to the audit trail.
    /// </summary>
    public class AuditTypeAddRoutedMessage : RoutedMessage
    {
        public AuditTypeAddRoutedMessage()
        {
        }

        public AuditTypeAddRoutedMessage(AuditTypeEntry entry)
        {
            Entry = entry;
        }

        public AuditTypeEntry Entry { get; set; }

        public override string DestinationService => AuditAddRoutedMessage.AuditTrailService;
    }
}
