/*
 * Holds the DPI settings: a mode byte, the current stage and a list of X/Y DPI stages. By default
 * these are five square stages from 800 to 26000. DpiConfig.Clone and DpiStage2.Clone together
 * give a full deep copy.
 */
namespace App.Battery.Protocol
{
    public sealed class DpiConfig
    {
        public const int MaxStageCount = 6;

        public DpiConfig()
        {
            Mode = 1;
            CurrentStage = 1;
            Stages =
            [
                new DpiStage2 { X = 800, Y = 800 },
                new DpiStage2 { X = 1600, Y = 1600 },
                new DpiStage2 { X = 3200, Y = 3200 },
                new DpiStage2 { X = 6400, Y = 6400 },
                new DpiStage2 { X = 26000, Y = 26000 }
            ];
        }

        public byte Mode { get; set; }
        public int CurrentStage { get; set; }
        public List<DpiStage2> Stages { get; set; }

        /// <summary>
        /// Each stage is cloned into a new list, so editing the copy's stages never changes the
        /// original's.
        /// </summary>
        public DpiConfig Clone()
        {
            return new DpiConfig
            {
                Mode = Mode,
                CurrentStage = CurrentStage,
                Stages = Stages.Select(stage => stage.Clone()).ToList()
            };
        }
    }

    public sealed class DpiStage2
    {
        public int X { get; set; } = 800;
        public int Y { get; set; } = 800;

        public DpiStage2 Clone()
        {
            return new DpiStage2
            {
                X = X,
                Y = Y
            };
        }
    }
}
