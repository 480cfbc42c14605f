/*
 * Defines the two exceptions thrown when a partition schema cannot be applied. One is for a schema
 * entry that lacks a required value, and it builds its message from the field and kind names. The
 * other is for a partition rebuild that fails or leaves out a requested special partition.
 */
namespace OSRIUtils
{
    using System;

    public class OSRIBlankSchemaException : Exception
    {
        private string m_parameterName;
        private string m_kindName;
        private string m_message;

        /// <summary>
        /// Blank schema excepction information.
        /// </summary>
        public OSRIBlankSchemaException(string argParameterName, string argKindName)
        {
            this.m_parameterName = argParameterName;
            this.m_kindName = argKindName;
        }

        public OSRIBlankSchemaException(string argMessage, string argParameterName, string argKindName)
            : base(argMessage)
        {
            this.m_message = argMessage;
            this.m_parameterName = argParameterName;
            this.m_kindName = argKindName;
        }

        public string ParameterName
        {
            get
            {
                return this.m_parameterName;
            }
        }

        public string KindName
        {
            get
            {
                return this.m_kindName;
            }
        }

        /// <summary>
        /// Without an explicit message, the text is built from the names: ("GUID", "EXPAND") says
        /// the GUID has no value in schema with the kind of EXPAND, and an empty kind drops that
        /// clause. With the three-argument constructor, the message passed to the base is used.
        /// </summary>
        public override string Message
        {
            get
            {
                if (string.IsNullOrEmpty(this.m_message))
                {
                    if (string.IsNullOrEmpty(this.m_kindName))
                    {
                        return string.Format("System cannot translate the schema. The {0} doesn't have a value.", this.m_parameterName);
                    }
                    else
                    {
                        return string.Format("System cannot translate the schema. The {0} doesn't have a value in schema with the kind of {1}.", this.m_parameterName, this.m_kindName);
                    }
                }

                return base.Message;
            }
        }
    }

    /// <summary>
    /// Thrown by the partition indexer when the rebuild fails or the requested special partition is
    /// missing.
    /// </summary>
    public class OSRIApplySchemaException : Exception
    {
        public OSRIApplySchemaException()
        {
        }

        public OSRIApplySchemaException(string argMessage)
            : base(argMessage)
        {

        }
    }
}
