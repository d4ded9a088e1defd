/*
 * Declares an empty class with no fields, methods or state.
 */
using Rhino;

namespace TelmeLor.Architecture
{
    public class AiGAManager
    {
    }
}
