using System;

namespace WinClip.Models
{
    /// <summary>
    /// Represents a clipboard item with its content and metadata.
    /// </summary>
    public sealed class ClipboardItem
    {
        /// <summary>
        /// Initializes a new instance of the ClipboardItem class.
        /// </summary>
        /// <param name="content">The text content captured from the clipboard.</param>
        /// <exception cref="ArgumentNullException">Thrown when content is null.</exception>
        public ClipboardItem(string content)
        {
            // Only null is rejected; empty or whitespace content is accepted, and HasContent
            // reports it as false.
            Content = content ?? throw new ArgumentNullException(nameof(content));
            CreatedAt = DateTime.UtcNow;
            IsPinned = false;
        }

        /// <summary>
        /// Parameterless constructor.
        /// </summary>
        private ClipboardItem()
        {
        }

        /// <summary>
        /// Gets or sets the unique identifier for this clipboard item.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the text content captured from the clipboard.
        /// </summary>
        public string Content { get; set; }

        /// <summary>
        /// Gets the timestamp when the content was captured from the clipboard (UTC).
        /// </summary>
        public DateTime CreatedAt { get; init; }

        /// <summary>
        /// Gets or sets a value indicating whether this clipboard item is pinned.
        /// </summary>
        public bool IsPinned { get; set; }

        /// <summary>
        /// Gets a short preview of the content (first 100 characters).
        /// </summary>
        /// <returns>The content preview, truncated if necessary.</returns>
        public string ContentPreview
        {
            // Line breaks become spaces, then the text is cut to 100 characters plus "...". For
            // example, 150 characters give a 103-character preview, while exactly 100 characters
            // are returned unchanged.
            get
            {
                // Content can be null when the parameterless constructor is used, since nothing
                // assigns it there.
                if (string.IsNullOrEmpty(Content))
                {
                    return string.Empty;
                }

                // Replace line breaks with spaces for preview
                var cleanContent = Content.Replace("\r\n", " ")
                                        .Replace("\n", " ")
                                        .Replace("\r", " ");

                // Truncate to 100 characters
                return cleanContent.Length <= 100 
                    ? cleanContent 
                    : cleanContent.Substring(0, 100) + "...";
            }
        }

        /// <summary>
        /// Gets a value indicating whether the content has any text.
        /// </summary>
        public bool HasContent => !string.IsNullOrWhiteSpace(Content);

        /// <summary>
        /// Returns a string representation of this clipboard item.
        /// </summary>
        /// <returns>A formatted string containing item information.</returns>
        public override string ToString()
        {
            // CreatedAt is set with DateTime.UtcNow, which is why the output labels it UTC without
            // converting it.
            var pinnedIndicator = IsPinned ? "[PINNED] " : string.Empty;
            return $"{pinnedIndicator}ClipboardItem (ID: {Id}) - {CreatedAt:yyyy-MM-dd HH:mm:ss.fff} UTC - {ContentPreview}";
        }
    }
}
