using Galreren.Utilities.Extensions;
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Galreren.Utilities.Maths;
using Newtonsoft.Json.Converters;

namespace FenneVel
{
    /// <summary>
    /// Defines the <see cref="BaseObject" />
    /// </summary>
    [Serializable]
    [JsonObject]
    public abstract class BaseObject : ISerializable
    {
        /// <summary>
        /// Defines the _guid
        /// </summary>
        protected Guid _guid;

        /// <summary>
        /// Defines the _tag
        /// </summary>
        protected object _tag;

        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public Guid Guid
        {
            get { return _guid; }
        }
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public object Tag
        {
            get => _tag;
            set => _tag = value;
        }

        #region CTOR

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseObject"/> class.
        /// </summary>
        protected BaseObject()
        {
            // Each new object gets a fresh Guid, so CompareGuid matches only objects given the
            // same Guid through the other constructors.
            _guid = Guid.NewGuid();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseObject"/> class.
        /// </summary>
        /// <param name="guid">The guid<see cref="Guid"/></param>
        protected BaseObject(Guid guid)
        {
            _guid = guid;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseObject"/> class.
        /// </summary>
        /// <param name="info">The info<see cref="SerializationInfo"/></param>
        /// <param name="context">The context<see cref="StreamingContext"/></param>
        protected BaseObject(SerializationInfo info, StreamingContext context)
        {
            // Reads the "Guid" entry written by GetObjectData, so both key names must stay
            // identical. Tag is never written, so it does not survive this round trip.
            _guid = (Guid)info.GetValue("Guid", typeof(Guid));
        }


        #endregion

        /// <summary>
        /// Defines the CompareGuid
        /// </summary>
        /// <param name="guid">The <see cref="Guid"/></param>
        /// <returns>The <see cref="bool"/></returns>
        public bool CompareGuid(Guid guid)
        {
            return _guid.Equals(guid);
        }

        /// <summary>
        /// Defines the CompareGuid
        /// </summary>
        /// <param name="baseObject">The <see cref="BaseObject"/></param>
        /// <returns>The <see cref="bool"/></returns>
        public bool CompareGuid(BaseObject baseObject)
        {
            // Throws NullReferenceException when baseObject is null.
            return _guid.Equals(baseObject._guid);
        }

        /// <summary>
        /// Defines the GetObjectData
        /// </summary>
        /// <param name="info">The info<see cref="SerializationInfo"/></param>
        /// <param name="context">The context<see cref="StreamingContext"/></param>
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Overrides should call this base method, because the deserialization constructor
            // requires the "Guid" entry.
            info.AddValue("Guid", _guid);
        }
    }
}
