using System;

namespace WinClip.Models
{
    /// <summary>
    /// Represents the types of data that can be stored in the clipboard.
    /// </summary>
    public enum ClipboardDataType
    {
        /// <summary>
        /// Defines the set of content kinds an entry can hold; a new ClipboardEntry defaults to
        /// Text.
        /// </summary>
        Text,
        Image,
        File
    }

    /// <summary>
    /// Represents a clipboard entry with metadata for the clipboard management system.
    /// </summary>
    public class ClipboardEntry
    {
        /// <summary>
        /// Gets or sets the unique identifier for this clipboard entry.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the timestamp when this clipboard entry was created.
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this clipboard entry is marked as favorite.
        /// </summary>
        public bool IsFavorite { get; set; }

        /// <summary>
        /// Gets or sets the type of data contained in this clipboard entry.
        /// </summary>
        public ClipboardDataType DataType { get; set; }

        /// <summary>
        /// Gets or sets the text content of the clipboard entry.
        /// </summary>
        public string Text { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the hash value of the clipboard entry for comparison purposes.
        /// </summary>
        public string Hash { get; set; } = string.Empty;

        /// <summary>
        /// Initializes a new default instance of the ClipboardEntry class with automatic ID generation and timestamp.
        /// </summary>
        public ClipboardEntry()
        {
            // Every instance gets a fresh Guid, so two entries with identical text still have
            // different ids; Hash is what allows content comparison.
            Id = Guid.NewGuid();
            // UTC, so ordering and age checks do not depend on the local time zone.
            Timestamp = DateTime.UtcNow;
            IsFavorite = false;
            DataType = ClipboardDataType.Text; // Default to Text type
        }
    }
}
