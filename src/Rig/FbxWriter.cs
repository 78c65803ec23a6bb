/*
 * Builds the whole FBX as an in-memory tree of Record nodes (header, global settings, objects,
 * connections), then streams it to disk with Emit, which back-patches each record's size fields.
 * One counter gives every object its id, and each link is a "C" "OO" child-parent record in
 * Connections, with id 0 as the scene root. The links run bone to parent, attribute to bone,
 * geometry and materials to their model, skin to geometry, and cluster to skin, with each bone
 * linked to its cluster. Bones are written first so each mesh's clusters can find them by name in
 * boneIds, and every bone and mesh model adds a bind pose node.
 */
using System.Text;

namespace WarhoundsModEditor.Rig;

/// <summary>
/// Writes a binary FBX 7400: the rig bones as LimbNode models with a bind pose, and per export mesh
/// a geometry with normals, UVs, a material per slot and a skin with one cluster per bone.
/// </summary>
public static class FbxWriter
{
    /// <summary>A record: name, properties (string, int, long, double, int[], double[]) and children.</summary>
    sealed class Record
    {
        public readonly string Name;
        /// <summary>
        /// Readonly fixes only the array, not its items; replacing an item is how the pose node
        /// count is raised after the record exists.
        /// </summary>
        public readonly object[] Props;
        public readonly List<Record> Children = new();
        public Record(string name, object[] props) { Name = name; Props = props; }
        public Record Add(string name, params object[] props)
        {
            var child = new Record(name, props);
            Children.Add(child);
            return child;
        }
        /// <summary>A Properties70 entry: name, type, label, flags, values.</summary>
        public void P(string name, string type, string label, params object[] values) =>
            Add("P", new object[] { name, type, label, "" }.Concat(values).ToArray());
    }

    public static void Write(string path, RigDefinition rig, IEnumerable<ExportMesh> meshes)
    {
        var root = new Record("", Array.Empty<object>());
        var header = root.Add("FBXHeaderExtension");
        header.Add("FBXHeaderVersion", 1003);
        header.Add("FBXVersion", 7400);
        header.Add("Creator", "WarhoundsModEditor");
        var settings = root.Add("GlobalSettings");
        settings.Add("Version", 1000);
        var globals = settings.Add("Properties70");
        // Y is up (axis 1), Z is front (axis 2) and X is the third axis (0), all with positive
        // sign.
        foreach (var (axis, value) in new[] { ("UpAxis", 1), ("UpAxisSign", 1), ("FrontAxis", 2), ("FrontAxisSign", 1), ("CoordAxis", 0), ("CoordAxisSign", 1) })
            globals.P(axis, "int", "Integer", value);
        globals.P("UnitScaleFactor", "double", "Number", 1.0);
        globals.P("OriginalUnitScaleFactor", "double", "Number", 1.0);

        var objects = root.Add("Objects");
        var connections = root.Add("Connections");
        // Ids start here and only grow; 0 is never handed out because it stands for the scene
        // root, which parentless bones and mesh models link to.
        long nextId = 1000000;
        void Connect(long child, long parent) => connections.Add("C", "OO", child, parent);
        long Model(string name, string kind, double[] position, double[] rotation, double[] scale)
        {
            long id = nextId++;
            // Binary FBX joins an object's name and class with the bytes 0 and 1.
            var model = objects.Add("Model", id, name + "\0\u0001Model", kind);
            model.Add("Version", 232);
            var props = model.Add("Properties70");
            props.P("Lcl Translation", "Lcl Translation", "", position[0], position[1], position[2]);
            props.P("Lcl Rotation", "Lcl Rotation", "", rotation[0], rotation[1], rotation[2]);
            props.P("Lcl Scaling", "Lcl Scaling", "", scale[0], scale[1], scale[2]);
            return id;
        }

        var pose = objects.Add("Pose", nextId++, "BindPose\0\u0001Pose", "BindPose");
        pose.Add("Type", "BindPose");
        pose.Add("Version", 100);
        // Starts at 0 and is raised by each PoseNode call through Props[0], which must stay a
        // boxed int for the cast there. Emit runs only after all meshes are added, so the written
        // count matches the pose nodes.
        var poseCount = pose.Add("NbPoseNodes", 0);
        void PoseNode(long id, double[] matrix)
        {
            var node = pose.Add("PoseNode");
            node.Add("Node", id);
            node.Add("Matrix", matrix);
            poseCount.Props[0] = (int)poseCount.Props[0] + 1;
        }

        // Parents come before children in the file, so a bone's parent id is known when it is linked.
        var boneIds = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (RigBone bone in rig.Bones)
        {
            long id = boneIds[bone.Name] = Model(bone.Name, "LimbNode", bone.Position, bone.Rotation, bone.Scale);
            long attribute = nextId++;
            objects.Add("NodeAttribute", attribute, bone.Name + "\0\u0001NodeAttribute", "LimbNode").Add("TypeFlags", "Skeleton");
            Connect(attribute, id);
            PoseNode(id, rig.Global(bone.Name));
        }
        // Links are made in a second pass, after every bone has an id, so a parent is found
        // whatever order Bones holds. A parent name missing from the rig throws
        // KeyNotFoundException, and a null parent links to the root 0.
        foreach (RigBone bone in rig.Bones)
            Connect(boneIds[bone.Name], bone.Parent != null ? boneIds[bone.Parent] : 0);

        foreach (ExportMesh mesh in meshes)
        {
            var zero = new double[3];
            // The mesh sits at the origin with unit scale and an identity pose, so its vertices
            // keep the positions they are given.
            long model = Model(mesh.Name, "Mesh", zero, zero, new double[] { 1, 1, 1 });
            Connect(model, 0);
            PoseNode(model, Mat4.Identity());

            long geometryId = nextId++;
            var geometry = objects.Add("Geometry", geometryId, mesh.Name + "\0\u0001Geometry", "Mesh");
            // Each slot is a flat triangle list whose length must be a multiple of three, since i
            // restarts at 0 in every slot. Worked example: a slot 0, 1, 2, 2, 1, 3 is written as
            // 0, 1, -3, 2, 1, -4.
            geometry.Add("Vertices", mesh.Positions.Select(v => (double)v).ToArray());
            // The last index of each polygon is stored bitwise-negated.
            geometry.Add("PolygonVertexIndex", mesh.Slots.SelectMany(slot => slot.Select((v, i) => i % 3 == 2 ? ~v : v)).ToArray());
            geometry.Add("GeometryVersion", 124);
            void Element(string name, string mapping, string reference, string arrayName, object values)
            {
                var element = geometry.Add(name, 0);
                element.Add("Version", 101);
                element.Add("Name", name == "LayerElementUV" ? "map1" : "");
                element.Add("MappingInformationType", mapping);
                element.Add("ReferenceInformationType", reference);
                element.Add(arrayName, values);
            }
            // ByVertice with Direct gives one value per control point, in the same order as
            // Vertices.
            Element("LayerElementNormal", "ByVertice", "Direct", "Normals", mesh.Normals.Select(v => (double)v).ToArray());
            Element("LayerElementUV", "ByVertice", "Direct", "UV", mesh.Uvs.Select(v => (double)v).ToArray());
            // Writes one material index per triangle, repeating the slot number once for every
            // three indices: slots of 6 and 3 indices give 0, 0, 1.
            Element("LayerElementMaterial", "ByPolygon", "IndexToDirect", "Materials",
                mesh.Slots.SelectMany((slot, s) => Enumerable.Repeat(s, slot.Length / 3)).ToArray());
            var layer = geometry.Add("Layer", 0);
            layer.Add("Version", 100);
            foreach (string type in new[] { "LayerElementNormal", "LayerElementUV", "LayerElementMaterial" })
            {
                var entry = layer.Add("LayerElement");
                entry.Add("Type", type);
                entry.Add("TypedIndex", 0);
            }
            Connect(geometryId, model);

            // Connected in slot order, which is the order the material layer indexes.
            foreach (string name in mesh.MaterialNames)
            {
                long material = nextId++;
                var record = objects.Add("Material", material, name + "\0\u0001Material", "");
                record.Add("Version", 102);
                record.Add("ShadingModel", "phong");
                record.Add("Properties70").P("DiffuseColor", "Color", "", 0.8, 0.8, 0.8);
                Connect(material, model);
            }

            long skin = nextId++;
            // The skin hangs off the geometry, and each cluster below hangs off the skin and has
            // its bone model linked to it.
            var skinRecord = objects.Add("Deformer", skin, "\0\u0001Deformer", "Skin");
            skinRecord.Add("Version", 101);
            skinRecord.Add("Link_DeformAcuracy", 50.0);
            Connect(skin, geometryId);
            // BoneIds/BoneWeights hold four slots per vertex; zero weights are left out.
            for (int b = 0; b < mesh.Bones.Count; b++)
            {
                var indexes = new List<int>();
                var weights = new List<double>();
                // Slot k belongs to vertex k / 4, so k = 9 is the second slot of vertex 2. The
                // full arrays are rescanned for each bone, and b indexes mesh.Bones, not the rig.
                for (int k = 0; k < mesh.BoneIds.Length; k++)
                    if (mesh.BoneIds[k] == b && mesh.BoneWeights[k] > 0) { indexes.Add(k / 4); weights.Add(mesh.BoneWeights[k]); }
                long cluster = nextId++;
                var record = objects.Add("Deformer", cluster, mesh.Bones[b] + "\0\u0001SubDeformer", "Cluster");
                record.Add("Version", 100);
                record.Add("UserData", "", "");
                record.Add("Indexes", indexes.ToArray());
                record.Add("Weights", weights.ToArray());
                // Transform is identity to match the mesh model at the origin. TransformLink is
                // the bone's matrix from rig.Global, the same one its bind pose node carries, and
                // boneIds throws for a mesh bone name the rig lacks.
                record.Add("Transform", Mat4.Identity());
                record.Add("TransformLink", rig.Global(mesh.Bones[b]));
                Connect(cluster, skin);
                Connect(boneIds[mesh.Bones[b]], cluster);
            }
        }

        // File.Create replaces any existing file, and the writer closes the stream when Write
        // returns.
        using var writer = new BinaryWriter(File.Create(path));
        // The 23-byte magic is followed by the version as a 32-bit integer.
        writer.Write(Encoding.ASCII.GetBytes("Kaydara FBX Binary  \0\u001a\0"));
        writer.Write(7400);
        foreach (Record record in root.Children) Emit(writer, record);
        // The top-level list ends with a null record, as every list of children does.
        writer.Write(new byte[13]);
    }

    /// <summary>
    /// Record: end offset, property count, property bytes (uint32 each), name length (byte), name,
    /// properties, children, and a 13-byte null record after the children.
    /// </summary>
    static void Emit(BinaryWriter w, Record record)
    {
        long start = w.BaseStream.Position;
        // Twelve placeholder bytes hold the three uint32 header fields, which are filled in once
        // the record's size is known.
        w.Write(0L);
        w.Write(0);
        byte[] name = Encoding.ASCII.GetBytes(record.Name);
        w.Write((byte)name.Length);
        w.Write(name);
        long propsStart = w.BaseStream.Position;
        foreach (object prop in record.Props)
            switch (prop)
            {
                // Strings are UTF-8 with a 32-bit byte count, so the 0 and 1 separator bytes
                // inside object names survive.
                case string s: w.Write((byte)'S'); byte[] text = Encoding.UTF8.GetBytes(s); w.Write(text.Length); w.Write(text); break;
                case int i: w.Write((byte)'I'); w.Write(i); break;
                case long l: w.Write((byte)'L'); w.Write(l); break;
                case double d: w.Write((byte)'D'); w.Write(d); break;
                // Arrays: length, encoding 0 (raw), byte length, values.
                case int[] ints: w.Write((byte)'i'); w.Write(ints.Length); w.Write(0); w.Write(ints.Length * 4); foreach (int i in ints) w.Write(i); break;
                case double[] ds: w.Write((byte)'d'); w.Write(ds.Length); w.Write(0); w.Write(ds.Length * 8); foreach (double d in ds) w.Write(d); break;
            }
        long propsEnd = w.BaseStream.Position;
        foreach (Record child in record.Children) Emit(w, child);
        // The 13 zero bytes are a header of three zero uint32s and a zero name length; records
        // without children end straight after their properties.
        if (record.Children.Count > 0) w.Write(new byte[13]);
        long end = w.BaseStream.Position;
        // Seeks back to patch in the absolute end offset, the property count and the properties'
        // byte size, then returns to the end so the next record follows.
        w.Seek((int)start, SeekOrigin.Begin);
        w.Write((uint)end);
        w.Write((uint)record.Props.Length);
        w.Write((uint)(propsEnd - propsStart));
        w.Seek((int)end, SeekOrigin.Begin);
    }
}
