// Stand-in for the Unity engine: UNet networking for one player who hosts (server, client and authority at once).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        /// <summary>
        /// This defaults to true and any code can set it. In UNet the property is read-only and is
        /// true only while a server is running.
        /// </summary>
        public static bool active { get; set; } = true;
    }

    public struct NetworkInstanceId
    {
        public NetworkInstanceId(uint value) { Value = value; }
        public uint Value { get; }
        public override bool Equals(object o) => o is NetworkInstanceId n && n.Value == Value;
        public override int GetHashCode() => (int)Value;
        public override string ToString() => Value.ToString();
    }

    // Gets a unique netId when it wakes (prefabs keep 0); Find looks the live ones up.
    [DisallowMultipleComponent]
    public sealed class NetworkIdentity : MonoBehaviour
    {
        static uint lastId;
        static readonly Dictionary<uint, NetworkIdentity> live = new Dictionary<uint, NetworkIdentity>();
        [NonSerialized] NetworkInstanceId m_NetId;
        public NetworkInstanceId netId => m_NetId;
        public static GameObject Find(NetworkInstanceId netId) => live.TryGetValue(netId.Value, out var n) && n ? n.gameObject : null;
        /// <summary>
        /// Each identity gets the next id as soon as it wakes. In UNet the server assigns the id
        /// only when it spawns the object.
        /// </summary>
        void Awake() { m_NetId = new NetworkInstanceId(++lastId); live[m_NetId.Value] = this; }
        void OnDestroy() => live.Remove(m_NetId.Value);
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter w;
        public NetworkWriter() { w = new BinaryWriter(stream); }
        public byte[] ToArray() { w.Flush(); return stream.ToArray(); }
        public void Write(int value) => w.Write(value);
        public void Write(float value) => w.Write(value);
        public void Write(bool value) => w.Write(value);
        public void Write(Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        // A GameObject travels as its NetworkIdentity's id (0 when it has none).
        public void Write(GameObject value) { var n = value ? value.GetComponent<NetworkIdentity>() : null; w.Write(n ? n.netId.Value : 0u); }
    }

    public class NetworkReader
    {
        readonly BinaryReader r;
        public NetworkReader(byte[] buffer) { r = new BinaryReader(new MemoryStream(buffer ?? new byte[0])); }
        public int ReadInt32() => r.ReadInt32();
        public float ReadSingle() => r.ReadSingle();
        public bool ReadBoolean() => r.ReadBoolean();
        public Vector3 ReadVector3() => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        public GameObject ReadGameObject() { uint id = r.ReadUInt32(); return id == 0 ? null : NetworkIdentity.Find(new NetworkInstanceId(id)); }
    }
}

namespace UnityEngine.Networking.NetworkSystem
{
    public class EmptyMessage { }
}
