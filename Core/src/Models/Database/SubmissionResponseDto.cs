/*
 * Records when a hive was submitted, with its servicing stack and Windows versions.
 */
using System;

namespace Core.Models.Database
{
    public class SubmissionResponseDto
    {
        public DateTime SubmissionDate { get; set; }
        public string ServiceStackVersion { get; set; }
        public string WindowsVersion { get; set; }
    }
}
