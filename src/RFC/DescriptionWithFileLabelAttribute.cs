using System;

namespace RFC
{
    /// <summary>
    /// A description for display and a separate label written to files. XObjectElement writes an
    /// enum value as its member's FileLabel and reads it back by that label.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class DescriptionWithFileLabelAttribute : Attribute
    {
        public DescriptionWithFileLabelAttribute(string description, string fileLabel)
        {
            Description = description;
            FileLabel = fileLabel;
        }

        public string Description { get; private set; }

        public string FileLabel { get; private set; }
    }
}
