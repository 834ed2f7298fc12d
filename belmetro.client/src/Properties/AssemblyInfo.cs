using System.Runtime.CompilerServices;

// The tests reach the RDP codecs, which only the client's own bitmap and pointer updates use.
[assembly: InternalsVisibleTo("belmetro.client.tests")]
