using System.Runtime.InteropServices;

// Names the single-instance mutex of the Turn on window (Startup.Main).
[assembly: Guid("f8891c5d-7595-4884-aa50-5748be11c2ec")]
