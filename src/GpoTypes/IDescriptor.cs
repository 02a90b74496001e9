using System;

namespace Obrotro.GroupPolicy.PsProvider.GpoTypes
{
    /// <summary>
    /// Where a GPO's machine and session parts come from. The members with a body are those that
    /// only some descriptors have; the others fall back to these.
    /// </summary>
    public interface IDescriptor
    {
        Object GetMachineGpo();

        Object GetMachineType();

        Object GetSessionGpo();

        Object GetSessionType();

        /// <summary>
        /// The versions the GPO supports, such as "P=*;S=AD"; all of them unless the descriptor
        /// says otherwise.
        /// </summary>
        String SupportedVersions() => "P=*;S=*";

        /// <summary>
        /// XML is the one storage form, so a descriptor that does not say otherwise uses it.
        /// </summary>
        Boolean UseXml() => true;

        void Save()
        {
        }

        void Refresh()
        {
        }
    }

    /// <summary>
    /// The form in which a descriptor hands out a GPO part: a stream of its XML, or Windows' local
    /// GPO.
    /// </summary>
    public enum GpoStorage
    {
        Stream,
        LocalGpo
    }
}
