/*
 * Declares an empty helper class with no members or behavior.
 */
using Meltavex.Instrumentation;

namespace Meltavex.SiteManagement
{
    class MSIHelper
    {

    }
}
