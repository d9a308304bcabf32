using System;
using System.IO;
using System.Linq;
using FenneVel;
using FenneVel.Meshes;
using FenneVel.Meshes.DCEL;
using Newtonsoft.Json;

namespace FenneVel.Example
{
    /// <summary>
    /// Meshes a 10 x 6 rectangle with a 2 x 2 square hole, turns the triangles into quads, cleans
    /// the result and writes it as JSON and as a CAD script.
    /// Usage: dotnet run --project example -- mesh.json mesh.scr
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Example <mesh.json> <mesh.scr>");
                return 2;
            }

            var shape = new Shape2d();
            shape.Fill.Points = new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 6, 0), new Point3d(0, 6, 0) };
            shape.Holes = new[] { new Polygon3d { Points = new[] { new Point3d(4, 2, 0), new Point3d(6, 2, 0), new Point3d(6, 4, 0), new Point3d(4, 4, 0) } } };

            MeshHe mesh = MeshHeHelper.BuildTriangleMesh(shape, new MeshGenerateOptions { MeshSize = 1.0 });
            Console.WriteLine($"triangles: {mesh.Vertices.Count} vertices, {mesh.Faces.Count} faces");

            mesh = ConverterTriaToQuad.Convert(mesh);
            QuadMeshQualityEnhancement.Clean(mesh);
            mesh.GetQuality(out double minQuality, out double meanQuality);
            Console.WriteLine($"quads: {mesh.Vertices.Count} vertices, {mesh.Faces.Count} faces ({mesh.Faces.Count(f => f.IsTriangle)} triangles left)");
            Console.WriteLine($"quality: min {minQuality:F3}, mean {meanQuality:F3}");

            File.WriteAllText(args[0], JsonConvert.SerializeObject(mesh));
            File.WriteAllText(args[1], MeshHelper.MakeAcadScript(mesh));
            Console.WriteLine($"written {args[0]} and {args[1]}");
            return 0;
        }
    }
}
