using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using FenneVel.Collections;
using FenneVel.Meshes;
using FenneVel.Meshes.DCEL;

namespace FenneVel.Meshes.DCEL
{
    public partial class MeshHe
    {
        public MeshHe(in Mesh mesh) { }
    }
}
