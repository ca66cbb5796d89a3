/*
 * Declares a set of requests addressed by device type and zone. Every call returns void and
 * reports its outcome through the response delegate passed last. The discovery calls narrow down
 * step by step: the classes on a device, then the instances and members of a class by ClassId,
 * down to one attribute of one class, instance and member. The getter and setter calls name a
 * member by ClassId, InstanceId and MemberId, and each takes eTemperatureUnits.
 */
using System;
using System.Collections.Generic;

namespace Talvevan.MelreNor.Obmenex.Connection
{
    public interface IObmenexComplete
    {
            #region Device Discovery

        void Version(DeviceType Type, Int32 ZoneId, Byte Options, VersionResponse Response);

        void DiscoverFunctions(DeviceType Type, Int32 ZoneId, DiscoverFunctionsResponse Response);

        void DiscoverClasses(DeviceType Type, Int32 ZoneId, DeviceClassesResponse Response);

        void DiscoverInstances(DeviceType Type, Int32 ZoneId, Int32 ClassId, ClassInstanceResponse Response);

        void DiscoverMembers(DeviceType Type, Int32 ZoneId, Int32 ClassId, ClassMembersResponse Response);

        void DiscoverName(DeviceType Type, Int32 ZoneId, Int32 ClassId, ClassNameResponse Response);

        void DiscoverAttribute(DeviceType Type, Int32 ZoneId, Int32 ClassId, Int32 InstanceId, Int32 MemberId, AttributeId Attribute, DiscoverAttributeResponse Response);
        #endregion

            #region Device getter / setter

        /// <summary>
        /// Get value and type returned.
        /// </summary>
        void GetValue(DeviceType Type, Int32 ZoneId, Int32 ClassId, Int32 InstanceId, Int32 MemberId, eTemperatureUnits TemperatureUnits, GetSetValueResponse Response);

        /// <summary>
        /// Differs from the overload above only in its callback type. Both delegates take the same
        /// parameters, so a lambda passed here is ambiguous and the caller must pass a typed
        /// delegate.
        /// </summary>
        void GetValue(DeviceType Type, Int32 ZoneId, Int32 ClassId, Int32 InstanceId, Int32 MemberId, eTemperatureUnits TemperatureUnits, GetAllAttributesResponse Response);

        /// <summary>
        /// Only the Int64 and List&lt;Int32&gt; forms take a DataRepresentation; the Single, string
        /// and Cmi forms carry none.
        /// </summary>
        void SetValue(DeviceType Type, Int32 ZoneId, Int32 ClassId, Int32 InstanceId, Int32 MemberId, DataRepresentation Representation, Int64 Value, eTemperatureUnits TemperatureUnits, GetSetValueResponse Response);

        void SetValue(DeviceType Type, Int32 ZoneId, Int32 ClassId, Int32 InstanceId, Int32 MemberId, Single Value, eTemperatureUnits TemperatureUnits, GetSetValueResponse Response);

        void SetValue(DeviceType Type, Int32 ZoneId, Int32 ClassId, Int32 InstanceId, Int32 MemberId, string Value, eTemperatureUnits TemperatureUnits, GetSetValueResponse Response);

        void SetValue(DeviceType Type, Int32 ZoneId, Int32 ClassId, Int32 InstanceId, Int32 MemberId, Cmi Value, eTemperatureUnits TemperatureUnits, GetSetValueResponse Response);

        void SetValue(DeviceType Type, Int32 ZoneId, Int32 ClassId, Int32 InstanceId, Int32 MemberId, DataRepresentation Representation, List<Int32> Value, eTemperatureUnits TemperatureUnits, GetSetValueResponse Response);

        void GetClass(DeviceType Type, Int32 ZoneId, Int32 ClassId, Int32 InstanceId, eTemperatureUnits TemperatureUnits, GetAllValueResponse Response);

        /// <summary>
        /// Takes whole ObmenexAttributes, each naming its own Cmi member, so one call is not tied
        /// to a single ClassId and InstanceId as SetClass is.
        /// </summary>
        void SetRandomValues(DeviceType Type, Int32 ZoneId, List<ObmenexAttributes> Members, eTemperatureUnits TemperatureUnits, SetRandomValuesResponse Response);

        void SetClass(DeviceType Type, Int32 ZoneId, Int32 ClassId, Int32 InstanceId, List<ObmenexAttributes> Members, eTemperatureUnits TemperatureUnits, GetAllValueResponse Response);

        void GetRandomAttributes(DeviceType Type, Int32 ZoneId, List<Cmi> Members, List<AttributeId> Attributes, eTemperatureUnits TemperatureUnits, GetMultipleAttributesResponse Response);
        #endregion Device getter / setter
    }
}
