/*
 * Declares an assembly-level attribute holding a single string that only a constructor sets and
 * Value reads back; the parameterless form leaves it null, and derived assemblies don't inherit
 * it.
 */
using System;

/// <summary>
/// Custom assembly release date attribute 
/// </summary>
//https://support.microsoft.com/en-us/help/139491/how-to-programmatically-find-the-link-time-of-a-windows-application

namespace SetupTool.Helpers
{
    [AttributeUsage(AttributeTargets.Assembly, Inherited = false)]
    class AssemblyReleaseDateAttribute : Attribute
    {
        private string m_value;

        public AssemblyReleaseDateAttribute()
        {
            m_value = null;
        }

        public AssemblyReleaseDateAttribute(string value)
        {
            m_value = value;
        }

        public string Value
        {
            get { return m_value; }
        }
    }
}
