// An attenuator, an optical switch and a basic power meter on the serial ports that App.config names:
// set an attenuation and a channel, read the power at two wavelengths and save the readings.
using GLibV2.Device;
using GLibV2.IO;
using MelmeTia;

static SerialConnParam Port(string key) => new((string)ConfigurationHelper.GetSetting(key), 9600);

var att = new Env_Att_WG3020();
var os = new Env_Os_WG3023();
var meter = new Prod_Opm_Basic_Gen();
Console.WriteLine($"attenuator WG3020 connected: {await att.SetConnParam(Port("Param_AttPort"))}");
Console.WriteLine($"optical switch WG3023 connected: {await os.SetConnParam(Port("Param_OsPort"))}");
Console.WriteLine($"power meter connected: {await meter.SetConnParam(Port("Param_MeterPort"))}");

Console.WriteLine($"attenuation 10.0 dB at 1550 nm set: {await att.SetAttAsync(1550, 10.0)}, reads {await att.GetAttValue()} dB");
Console.WriteLine($"switch channel 3 set: {await os.SetChannel(3)}");

var readings = new Dictionary<int, float?>();
foreach (var wavelength in new[] { 1310, 1550 })
{
    readings[wavelength] = await meter.GetPowerAsync(wavelength);
    Console.WriteLine($"power at {wavelength} nm: {readings[wavelength]} dBm");
}
JsonHelper.SerializeToJson(readings, "readings");
Console.WriteLine($"readings saved to {Path.Combine(Environment.CurrentDirectory, "Configurations", "readings.json")}");
