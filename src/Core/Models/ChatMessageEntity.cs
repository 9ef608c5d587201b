/*
 * Maps one chat message to the chat_messages table and derives display values from it on each
 * read; the NotMapped properties are computed from the stored fields and are not persisted. A
 * reply is encoded inside Message itself, and ReplyQuote, MainText and HasReply parse that
 * encoding.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PraxismanagerV2.Core.Models
{
    [Table("chat_messages")]
    public class ChatMessageEntity
    {
        /// <summary>
        /// Defaults to a new GUID in the "N" format (32 hex digits, no hyphens), so a message has
        /// its key before it is saved.
        /// </summary>
        [Key] [Column("id")] public string Id { get; set; } = Guid.NewGuid().ToString("N");
        [Column("sender_name")] public string SenderName { get; set; } = string.Empty;
        [Column("sender_role")] public string SenderRole { get; set; } = string.Empty;
        [Column("color_hex")] public string ColorHex { get; set; } = "#3B82F6";
        [Column("sender_id")] public string SenderId { get; set; } = string.Empty;     // Wer schreibt?
        [Column("recipient_id")] public string RecipientId { get; set; } = string.Empty; // An wen?
        [Column("message")] public string Message { get; set; } = string.Empty;
        [Column("created_at")] public DateTime CreatedAt { get; set; } = DateTime.Now;

        // Helfer-Eigenschaft für die Initialen des Absenders
        [NotMapped]
        public string SenderInitials => !string.IsNullOrEmpty(SenderName) ? SenderName.Substring(0, 1).ToUpper() : "";

        /// <summary>
        /// An empty or null RecipientId marks a message that is not addressed to a single
        /// recipient.
        /// </summary>
        [NotMapped]
        public bool IsDirectMessage => !string.IsNullOrEmpty(RecipientId);

        // Antwort-Parser (Trennt den Zitat-Text für die Anzeige in der UI ab)
        [NotMapped]
        public string ReplyQuote
        {
            get
            {
                if (Message == null) return "";
                // Replies are stored as "||REPLY||quote||ENDREPLY||text" and parsed only when the
                // end marker splits the message into exactly two parts, so
                // "||REPLY||Hi||ENDREPLY|| Ok" gives the quote "Hi", while a missing or repeated
                // end marker gives no quote.
                if (Message.StartsWith("||REPLY||"))
                {
                    var parts = Message.Split(new[] { "||ENDREPLY||" }, StringSplitOptions.None);
                    if (parts.Length == 2) return parts[0].Replace("||REPLY||", "").Trim();
                }
                return "";
            }
        }

        [NotMapped]
        public string MainText
        {
            get
            {
                if (Message == null) return "";
                if (Message.StartsWith("||REPLY||"))
                {
                    var parts = Message.Split(new[] { "||ENDREPLY||" }, StringSplitOptions.None);
                    if (parts.Length == 2) return parts[1].TrimStart();
                }
                // Reached when there is no reply prefix or the split does not give two parts; the
                // raw Message is returned unchanged, markers included.
                return Message;
            }
        }

        [NotMapped]
        public bool HasReply => !string.IsNullOrEmpty(ReplyQuote);
    }
}
