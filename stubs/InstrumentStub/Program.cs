// Stand-in for the instruments that GLibV2 drives: not the instruments, a plain program that answers
// their protocols on a serial port path (one end of a socat pty pair) or a TCP port on 127.0.0.1.
// usage: InstrumentStub <instrument> <serial port path | tcp port> [level ...]
using InstrumentStub;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: InstrumentStub <instrument> <serial port path | tcp port> [level ...]");
    Console.Error.WriteLine("instruments: " + string.Join(' ', Instrument.Names));
    return 2;
}
var levels = args[2..].Select(a => double.Parse(a, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
Stub.Serve(() => Instrument.Create(args[0], levels), args[1]);
return 0;
