/*
 * Holds thirteen setting values as plain properties. A new instance leaves them all at zero until
 * something assigns them, and RestoreDefaults overwrites every one with a fixed value.
 */
namespace FeverScreen
{
    internal class FaceModel
    {
        public int CapInterval { get; set; }
        public double CapGoodness { get; set; }
        public double CapBlur { get; set; }
        public double RecLiveness { get; set; }
        public double RecScore { get; set; }
        public int RecTimes { get; set; }
        public int RecDistance { get; set; }
        public int FaceExpos { get; set; }
        public double TempOffset { get; set; }
        public int RelayTime { get; set; }
        public int RelayState { get; set; }
        public int IOMode { get; set; }
        public int TempDetectMode { get; set; }

        /// <summary>
        /// Assigns every property, including those whose default is zero, so calling it discards
        /// any values loaded earlier.
        /// </summary>
        public void RestoreDefaults()
        {
            CapInterval = 3;
            CapGoodness = 0.7;
            CapBlur = 0.3;
            RecLiveness = 0.7;
            RecScore = 70;
            RecTimes = 3;
            RecDistance = 0;
            FaceExpos = 50;
            TempOffset = 0;
            RelayTime = 100;
            RelayState = 0;
            IOMode = 0;
            TempDetectMode = 0;
        }
    }
}
