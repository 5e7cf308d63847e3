/*
 * Defines an attribute for fields that holds one settable text value, which ToString returns
 * unchanged.
 */
using System;

namespace GalreBex
{
    [AttributeUsage(AttributeTargets.Field)]
    public class DescriptionAttribute : Attribute
    {
        public string Description { get; set; }

        public DescriptionAttribute(string description)
        {
            Description = description;
        }

        public override string ToString()
        {
            return Description;
        }
    }
}
