using System.Runtime.CompilerServices;

// The tests read the terminal's grid, which only the control draws.
[assembly: InternalsVisibleTo("belmetro.avalonia.client.tests")]
