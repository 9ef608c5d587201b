/*
 * Maps a patient's stored file to the cloud_documents table, keeping the whole file content as a
 * byte array in FileData next to its name and size.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PraxismanagerV2.Core.Models
{
    [Table("cloud_documents")]
    public class CloudDocumentEntity
    {
        [Key] [Column("id")] public string Id { get; set; } = Guid.NewGuid().ToString("N");
        [Column("patient_id")] public string PatientId { get; set; } = string.Empty;
        [Column("file_name")] public string FileName { get; set; } = string.Empty;
        [Column("file_data")] public byte[] FileData { get; set; } = Array.Empty<byte>();
        /// <summary>
        /// Set separately from FileData; nothing here keeps it equal to FileData.Length.
        /// </summary>
        [Column("file_size")] public long FileSize { get; set; }
        [Column("created_at")] public DateTime CreatedAt { get; set; } = DateTime.Now;
    }
}
