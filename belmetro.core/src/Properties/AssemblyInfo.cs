using System.Runtime.CompilerServices;

// The tests reach the internal frame builder and the UDP flow, which nothing public exposes yet.
[assembly: InternalsVisibleTo("belmetro.core.tests")]
