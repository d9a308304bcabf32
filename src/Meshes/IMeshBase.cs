using FenneVel.Meshes.DCEL;

namespace FenneVel.Meshes
{
    /// <summary>
    /// Marking interface to reduce denotation and create a template of potentially reusable properties.
    /// </summary>
    public interface IMeshBase
    {
        /// <summary>
        /// Each instance gets a unique ID number on construction.
        /// Must be positive ID numbers will be reserved for instances with unset ID from the negative end of integers.
        /// </summary>
        int Id { get; set; }
    }
}
