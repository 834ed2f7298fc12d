/*
 * Service id constants; Control is fixed at 0.
 */
namespace belmetro.core.Common;

public static class ServiceIds
{
    public const ushort Control = 0;
}
