using System.Collections.Concurrent;

namespace CYTEVIO
{
}
