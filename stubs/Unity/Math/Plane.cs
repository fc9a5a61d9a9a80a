// Stand-in for Unity: Plane (used only as a type).
namespace UnityEngine
{
    public struct Plane
    {
    }
}
