/*
 * Records of a file evaluation: ids, file name and URL, type, deleted flag, status, three nullable
 * timestamps and TinyUserConfidence entries. FileEvaluationResult pairs such a record with a
 * separate TinyUserConfidence array of its own.
 */
using System;

namespace Elrelio.Client.Data.Shared
{
    public class FileEvaluation
    {
        public string Id { get; set; }
        public string FileEvaluationId { get; set; }

        public string FileName { get; set; }
        public string Url { get; set; }

        public FileEvaluationType FileEvaluationType { get; set; }
        public bool Deleted { get; set; }
        public FileEvaluationStatus Status { get; set; }
        public DateTime? CreateDate { get; set; }
        public DateTime? UpdateDate { get; set; }

        /// <summary>
        /// Both arrays stay null unless assigned.
        /// </summary>
        public TinyUserConfidence[] UserConfidences { get; set; }
        public DateTime? LastUpdateDate { get; set; }
    }

    public class FileEvaluationResult
    {
        public FileEvaluation FileEvaluation { get; set; }
        public TinyUserConfidence[] UserConfidences { get; set; }
    }
}
