/*
 * Holds an interface type together with an address string and a display text; ObmenexInterface
 * pairs an interface type with a display text only. ObmenexFactory builds connections from the
 * Interface and Location of an ObmenexLocation, while Description is only what ToString returns.
 * Equality and hashing use interface and location together and ignore the description, so two
 * entries for the same port with different texts count as one.
 */
using System;

namespace Talvevan.MelreNor.Obmenex.Connection
{
    public class ObmenexLocation
    {
        #region Description
        private string _description;
        public string Description
        {
            set { _description = value; }
            get { return _description; }
        }
        #endregion

        #region Location
        private string _location;
        public string Location
        {
            get { return _location; }
            set { _location = value; }
        }
        #endregion

        #region Interface
        private InterfaceType _interface;
        public InterfaceType Interface
        {
            get { return _interface; }
            set { _interface = value; }
        }
        #endregion

        #region Constructors
        public ObmenexLocation(InterfaceType myInterface, string mylocation, string myDescription)
        {
            Interface = myInterface;
            Location = mylocation;
            Description = myDescription;
        }

        /// <summary>
        /// Defaults to Serial with an empty location and description rather than null, so Equals
        /// can call Location.Equals on an instance built this way.
        /// </summary>
        public ObmenexLocation()
        {
            Interface = InterfaceType.Serial;
            Location = "";
            Description = "";
        }
        #endregion

        #region Equals
        /// <summary>
        /// Two locations are equal when both interface and location match, and Description is
        /// ignored. A null or non-ObmenexLocation argument gives false. The given object's Location
        /// must not be null.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool isEqual = false;

            if (obj is ObmenexLocation)
            {
                ObmenexLocation given = obj as ObmenexLocation;

                // String.Equals is ordinal and case-sensitive, so "COM3" and "com3" on the same
                // interface are not equal. A null Location on this side gives false rather than an
                // exception.
                if (given.Interface == this.Interface && given.Location.Equals(this.Location))
                    isEqual = true;
            }

            return isEqual;
        }

        /// <summary>
        /// Built from interface and location, as Equals is, so equal locations hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            // A null Location contributes 0, so the hash is then that of the interface alone.
            return Interface.GetHashCode() ^ (Location == null ? 0 : Location.GetHashCode());
        }
        #endregion

        #region Converters
        public override string ToString()
        {
            // Returns only the description, which is null when null was passed to the constructor.
            return Description;
        }
        #endregion
    }

    /// <summary>
    /// A reachable interface type with its display name, as built by
    /// ObmenexFactory.AvailableInterfaces.
    /// </summary>
    public class ObmenexInterface
    {
        #region Description
        private string _description;
        public string Description
        {
            set { _description = value; }
            get { return _description; }
        }
        #endregion

        #region Interface
        private InterfaceType _interface;
        public InterfaceType Interface
        {
            get { return _interface; }
            set { _interface = value; }
        }
        #endregion
        

        #region Constructors
        public ObmenexInterface(InterfaceType myInterface, string myDescription)
        {
            Interface = myInterface;
            Description = myDescription;
        }

        /// <summary>
        /// Defaults to Serial with an empty description, matching the parameterless constructor of
        /// ObmenexLocation.
        /// </summary>
        public ObmenexInterface()
        {
            Interface = InterfaceType.Serial;
            Description = "";
        }
        #endregion

        #region Converters
        public override string ToString()
        {
            return Description;
        }
        #endregion
    }
}
