/*
 * Declares an empty Unity component with no fields, methods or callbacks.
 */
using UnityEngine;

namespace TorraTix
{
    internal sealed class ReplacementGeometry : MonoBehaviour
    {
    }
}
