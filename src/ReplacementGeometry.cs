using System;
using UnityEngine;
using Object = UnityEngine.Object;
#if UNITY_5_3_OR_NEWER
#endif

namespace TorraTix
{
    internal sealed class ReplacementGeometry : MonoBehaviour
    {
    }
}
