// The stand-in game's internals (the state it keeps for the host's dump and the tests) are open to the host and tests.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("host")]
[assembly: InternalsVisibleTo("Tests")]
