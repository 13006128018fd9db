// Stand-in for Unity's script attributes (SerializeField: Instantiate copies the field).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class SerializeField : Attribute
    {
    }
}
