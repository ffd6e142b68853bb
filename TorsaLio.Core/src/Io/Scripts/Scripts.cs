// The PDF import names this namespace in a using; nothing in it is needed there yet.
namespace TorsaLio.Io.Scripts;
