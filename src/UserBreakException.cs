using System;
using System.Runtime.Serialization;

namespace Obrotro.GroupPolicy.PsProvider
{
    /// <summary>
    /// This class is used internally when the user wants to abort the provider
    /// </summary>
    [Serializable]
    class UserBreakException: Exception
    {
        /// <summary>
        /// Carries no message or state; the type itself signals the abort.
        /// </summary>
        public UserBreakException() { }
        /// <summary>
        /// Deserialization constructor needed because the class is marked Serializable.
        /// </summary>
        protected UserBreakException(SerializationInfo info, StreamingContext context): base(info,context){}
    }
}
