// Stand-in for Plugin.BLE: the simulated devices (flow controller, rocker, biosensor) speaking the app's frame formats.
using System.Text;

namespace Plugin.BLE.Simulation
{
    // Stores `S;STEP|STEP|...|`, runs it on `R1;`, stops on `R0;`, answers the next read after `XEQ;` with `S|STEP|...|`.
    // Progress is reported as `Q<running>;E<step>/<steps>;L<loop pass>;W<wait s left>;` with a 1-based step (E0/n when idle).
    internal abstract class SequenceDevice : SimulatedDevice
    {
        // Steps that act at once still hold for one second, the firmware's step tick.
        const double StepSeconds = 1;

        readonly Dictionary<int, int> passes = new Dictionary<int, int>();
        bool sendSequence;
        protected readonly List<string> Steps = new List<string>();
        protected bool Running;
        protected int Index;
        protected double InStep;

        protected SequenceDevice(string name, string address, string characteristicId) : base(name, address, characteristicId) { }

        protected string Current => Running && Index < Steps.Count ? Steps[Index] : "";

        protected override void Handle(string frame)
        {
            if (frame.StartsWith("S;"))
            {
                Running = false;
                Steps.Clear();
                Steps.AddRange(frame.Substring(2).Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            }
            else if (frame == "R1;" && Steps.Count > 0)
            {
                passes.Clear();
                Running = true;
                Enter(0);
            }
            else if (frame == "R0;")
                Running = false;
            else if (frame == "XEQ;")
                sendSequence = true;
            else
                Command(frame.Split(';'));
        }

        protected override string Answer()
        {
            if (!sendSequence)
                return StatusFrame();
            sendSequence = false;
            return "S|" + string.Concat(Steps.Select(s => s + "|"));
        }

        // A LOOP:from:times step sends the run back to step `from` until the block has run `times` times in all.
        protected void RunSequence(double dt)
        {
            InStep += dt;
            while (Running)
            {
                if (Index >= Steps.Count)
                {
                    Running = false;
                    break;
                }
                string step = Steps[Index];
                if (step.StartsWith("LOOP:"))
                {
                    string[] p = step.Split(':');
                    int from = (int)Num(p.ElementAtOrDefault(1)) - 1, pass = passes.GetValueOrDefault(Index) + 1;
                    if (from >= 0 && from <= Index && pass < (int)Num(p.ElementAtOrDefault(2)))
                    {
                        passes[Index] = pass;
                        Enter(from);
                    }
                    else
                    {
                        passes.Remove(Index);
                        Enter(Index + 1);
                    }
                    continue;
                }
                if (!(step.StartsWith("WAIT_TIME:") ? InStep >= Num(step.Substring(10)) : InStep >= StepSeconds && Done(step)))
                    break;
                Enter(Index + 1);
            }
        }

        protected string Progress()
        {
            int loop = 0, wait = 0;
            if (Running)
            {
                for (int i = Index + 1; i < Steps.Count && loop == 0; i++)
                    if (Steps[i].StartsWith("LOOP:") && (int)Num(Steps[i].Split(':').ElementAtOrDefault(1)) - 1 <= Index)
                        loop = passes.GetValueOrDefault(i) + 1;
                if (Current.StartsWith("WAIT_TIME:"))
                    wait = (int)Math.Ceiling(Math.Max(0, Num(Current.Substring(10)) - InStep));
            }
            return $"Q{Bit(Running)};E{(Running ? Index + 1 : 0)}/{Steps.Count};L{loop};W{wait};";
        }

        void Enter(int index)
        {
            Index = index;
            InStep = 0;
            if (index < Steps.Count)
            {
                int colon = Steps[index].IndexOf(':');
                Begin(colon < 0 ? Steps[index] : Steps[index].Substring(0, colon), colon < 0 ? 0 : Num(Steps[index].Substring(colon + 1)));
            }
        }

        protected abstract void Begin(string step, double value);
        protected virtual bool Done(string step) => true;
        protected abstract void Command(string[] p);
    }

    // Flow controller. The pump gives 2 μl/min per volt of drive (150 V, the most the app sends, gives 300 μl/min); with
    // regulation the drive is set to reach the setpoint, without it the drive is the voltage sent. The flow follows the drive
    // with a 0.7 s time constant, is read with ±0.1 % noise, and is 0 while the pump is off. Purge only opens the purge valve.
    internal sealed class FlowControllerDevice : SequenceDevice
    {
        const double FlowPerVolt = 2, MaxVolts = 150, Tau = 0.7;
        readonly bool sdCard;
        bool on, regulation, sd, purge;
        double setpoint = 100, volts, flow, volume, battery = 96, nextSample;

        public FlowControllerDevice(string name, string address, bool sdCard) : base(name, address, FlowControllerId)
        {
            this.sdCard = sdCard;
        }

        internal override bool HasWifi => true;
        protected override string HistoryHeader => "Time;Voltage;Flow";
        double Drive => regulation ? (on ? Math.Min(setpoint / FlowPerVolt, MaxVolts) : 0) : volts;
        double Measured => flow * (1 + 0.001 * (2 * Noise.NextDouble() - 1));

        // N;on;regulation;setpoint;voltage;sd;purge;yyyyMMdd_HHmmss;
        protected override void Command(string[] p)
        {
            if (p[0] != "N" || p.Length < 7)
                return;
            on = p[1] == "1";
            regulation = p[2] == "1";
            setpoint = Math.Max(0, Num(p[3]));
            volts = Math.Clamp(Num(p[4]), 0, MaxVolts);
            sd = sdCard && p[5] == "1";
            purge = p[6] == "1";
            SetClock(p.ElementAtOrDefault(7));
        }

        protected override void Begin(string step, double value)
        {
            switch (step)
            {
                case "START_DEVICE": on = regulation = true; break;
                case "STOP_DEVICE": on = false; break;
                case "PURGE_ON": purge = true; break;
                case "PURGE_OFF": purge = false; break;
                case "LOGGING_ON": sd = sdCard; break;
                case "LOGGING_OFF": sd = false; break;
                case "FLOW_SP": setpoint = Math.Max(0, value); break;
                case "WAIT_VOL": volume = 0; break;
            }
        }

        protected override bool Done(string step) => !step.StartsWith("WAIT_VOL:") || volume >= Num(step.Substring(9));

        protected override void Step(double dt)
        {
            RunSequence(dt);
            flow += ((on ? Drive * FlowPerVolt : 0) - flow) * (1 - Math.Exp(-dt / Tau));
            if (Current.StartsWith("WAIT_VOL:"))
                volume += flow * dt / 60;
            if (on)
                battery = Math.Max(5, battery - dt / 300);
            if (sd && Time >= nextSample)
            {
                nextSample = Time + 1;
                HistoryLines.Add($"{Clock:yyyyMMdd_HHmmss};V{F(Drive, "0.##")};F{F(Measured, "0.0")}");
            }
        }

        protected override string StatusFrame() =>
            $"V{F(Drive, "0.##")};F{F(Measured, "0.0")};Z{F(3.3 + 0.009 * battery, "0.00")};B{(int)battery};K1;" +
            $"P{Bit(on)};A{Bit(regulation)};S{F(setpoint, "0.##")};D{Bit(sd)};H{Bit(purge)};" + Progress() +
            $"M{F(Current.StartsWith("WAIT_VOL:") ? volume : 0, "0.0")};R{Bit(!sdCard)};";
    }

    // Rocker. The platform tilts toward its target at 2°/s per RPM (one rocking cycle a minute sweeps ±30°, 120° of travel).
    // A MOVE step ends when the target is reached.
    internal sealed class RockerDevice : SequenceDevice
    {
        const double MaxAngle = 50;
        double position, target;
        int rpm = 5;

        public RockerDevice(string name, string address) : base(name, address, RockerId) { }

        // M;angle;rpm;tare;  (tare 1 makes the present position 0)
        protected override void Command(string[] p)
        {
            if (p[0] != "M" || p.Length < 4)
                return;
            if (p[3] == "1")
                position = 0;
            target = Math.Clamp(Num(p[1]), -MaxAngle, MaxAngle);
            rpm = Math.Clamp((int)Num(p[2]), 1, 15);
        }

        protected override void Begin(string step, double value)
        {
            if (step == "MOVE")
                target = Math.Clamp(value, -MaxAngle, MaxAngle);
            else if (step == "RPM")
                rpm = Math.Clamp((int)value, 1, 15);
        }

        protected override bool Done(string step) => !step.StartsWith("MOVE:") || position == target;

        protected override void Step(double dt)
        {
            RunSequence(dt);
            double reach = 2 * rpm * dt;
            position = Math.Abs(target - position) <= reach ? target : position + Math.Sign(target - position) * reach;
        }

        protected override string StatusFrame() => $"T{F(position, "0.0")};A{F(target, "0.##")};R{rpm};" + Progress();
    }

    // Biosensor with two channels. `TEER;CH1;interval s;frequency Hz;stop after;` (PH, GLU, LAC without the frequency) starts
    // a channel: it measures at once, then every interval (0: every second), and stops after `stop after` measurements
    // (-1: never). `!` aborts the measurement on both channels. The culture drifts over hours: TEER rises, pH and glucose fall,
    // lactate rises; the incubator's temperature swings slowly around 37 °C.
    internal sealed class BiosensorDevice : SimulatedDevice
    {
        sealed class Channel
        {
            public string Mode, Block;
            public double Interval, Frequency, Left, Z0;
            public int StopAfter, Count;
            public bool On;
        }

        readonly Channel[] channels = { new Channel(), new Channel() };
        readonly bool sdCard;
        bool sd;

        public BiosensorDevice(string name, string address, bool sdCard) : base(name, address, BiosensorId, true)
        {
            this.sdCard = sdCard;
        }

        internal override bool HasWifi => true;
        protected override string HistoryHeader => "Time;Mode;Channel;Values;Temperature";
        double Temperature => 37 + 0.2 * Math.Sin(Time / 100);

        protected override void Handle(string frame)
        {
            if (frame == "!")
            {
                foreach (var c in channels)
                    c.On = false;
                return;
            }
            string[] p = frame.Split(';');
            if (p[0] == "N" && p.Length >= 2)
            {
                sd = sdCard && p[1] == "1";
                SetClock(p.ElementAtOrDefault(2));
            }
            else if (p.Length >= 3 && p[0] is "TEER" or "PH" or "GLU" or "LAC")
            {
                int i = p[1] == "CH2" ? 1 : 0, stop = p[0] == "TEER" ? 4 : 3;
                var c = channels[i];
                c.Mode = p[0];
                c.Interval = Math.Max(0, Num(p[2]));
                c.Frequency = p[0] == "TEER" ? Num(p.ElementAtOrDefault(3)) : 0;
                c.StopAfter = p.Length > stop && p[stop].Trim() != "" ? (int)Num(p[stop]) : -1;
                c.Count = 0;
                c.Left = 0;
                c.On = true;
                Measure(i);
            }
        }

        protected override void Step(double dt)
        {
            for (int i = 0; i < 2; i++)
            {
                var c = channels[i];
                if (!c.On || (c.Left -= dt) > 0)
                    continue;
                if (c.StopAfter > 0 && c.Count >= c.StopAfter)
                    c.On = false;
                else
                    Measure(i);
            }
        }

        void Measure(int i)
        {
            var c = channels[i];
            double n = 2 * Noise.NextDouble() - 1, settle = 1 - Math.Exp(-Time / 3600);
            string values;
            switch (c.Mode)
            {
                case "TEER":
                    // Cell layer resistance rt with its membrane capacitance (1 μF) behind a 150 Ω medium; ZN is |Z|/|Z₀|, Z₀ the run's first.
                    double rt = (i == 0 ? 1000 : 850) + 400 * (1 - Math.Exp(-Time / 1800));
                    double wrc = 2 * Math.PI * Math.Max(c.Frequency, 0.1) * rt * 1e-6;
                    double z = (150 + rt / Math.Sqrt(1 + wrc * wrc)) * (1 + 0.002 * n);
                    if (c.Count == 0)
                        c.Z0 = z;
                    values = $"Z{F(z, "0.0")};ZN{F(z / c.Z0, "0.0000")}";
                    break;
                case "PH":
                    // Electrode potential of 59.16 mV per pH unit, 0 V at pH 7.
                    values = $"E{F(0.05916 * (7 - (7.4 - 0.2 * settle + 0.002 * n)), "0.00000")}";
                    break;
                default:
                    double amps = c.Mode == "GLU" ? 2e-6 * (1 - 0.15 * settle) : 0.8e-6 * (1 + 0.5 * settle);
                    values = $"I{F(amps * (1 + 0.003 * n), "0.000000000")}";
                    break;
            }
            c.Block = c.Mode + ";" + (i == 1 ? "CH2;" : "") + values;
            c.Count++;
            c.Left += c.Interval > 0 ? c.Interval : 1;
            if (sd)
                HistoryLines.Add($"{Clock:yyyyMMdd_HHmmss};{c.Mode};CH{i + 1};{values};{F(Temperature, "0.0")}");
        }

        protected override string StatusFrame()
        {
            var frame = new StringBuilder($"T{F(Temperature, "0.0")};D{Bit(sd)};M{Bit(sdCard)}");
            if (channels[0].On)
                frame.Append(";WA").Append(Math.Max(1, (int)Math.Ceiling(channels[0].Left)));
            if (channels[1].On)
                frame.Append(";WB").Append(Math.Max(1, (int)Math.Ceiling(channels[1].Left)));
            foreach (var c in channels.Where(c => c.On))
                frame.Append(';').Append(c.Block);
            return frame.ToString();
        }
    }
}
