/*
 * Parses a block of setting lines into a private FaceModel and exposes each value through a
 * getter. Retrieve splits the text on CRLF and expects one line per setting in a fixed order; it
 * strips each line's key prefix and parses the rest. The getters return whatever the last call
 * stored, or zero before any call.
 */
namespace FeverScreen
{
    internal class FaceSetting
    {
        private FaceModel fm = new FaceModel();

        public int CapInterval()
        {
            return fm.CapInterval;
        }

        public double CapGoodness()
        {
            return fm.CapGoodness;
        }

        public double CapBlur()
        {
            return fm.CapBlur;
        }

        public double RecLiveness()
        {
            return fm.RecLiveness;
        }

        public double RecScore()
        {
            return fm.RecScore;
        }

        public int RecTimes()
        {
            return fm.RecTimes;
        }

        public int RecDistance()
        {
            return fm.RecDistance;
        }

        public int FaceExpos()
        {
            return fm.FaceExpos;
        }

        public double TempOffset()
        {
            return fm.TempOffset;
        }

        public int RelayTime()
        {
            return fm.RelayTime;
        }

        public int RelayState()
        {
            return fm.RelayState;
        }

        public int IOMode()
        {
            return fm.IOMode;
        }

        public int TempDetectMode()
        {
            return fm.TempDetectMode;
        }

        /// <summary>
        /// Removes every occurrence of removeStr, then parses what remains. A parse failure is
        /// written to the console and yields 0 instead of throwing, so a malformed line cannot make
        /// Retrieve fail. For example, "REC_TIMES_TYPE=3" with prefix "REC_TIMES_TYPE=" gives 3.
        /// </summary>
        private int GetIntValue(string valueStr, string removeStr)
        {
            int value = 0;
            try
            {
                value = int.Parse(valueStr.Replace(removeStr, ""));
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine("Error occured while converting {0}", valueStr);
                System.Console.WriteLine("Error message is {0}", ex.Message);
            }
            return value;
        }

        /// <summary>
        /// Same approach as GetIntValue, but double.Parse reads the number using the current
        /// culture's format.
        /// </summary>
        private double GetDoubleValue(string valueStr, string removeStr)
        {
            double value = 0;
            try
            {
                value = double.Parse(valueStr.Replace(removeStr, ""));
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine("Error occured while converting {0}", valueStr);
                System.Console.WriteLine("Error message is {0}", ex.Message);
            }
            return value;
        }

        public bool Retrieve(string rawString)
        {
            try
            {
                // Upper-casing lets lower-case keys match the upper-case prefixes below. Lines
                // must be separated by CRLF, because a bare LF leaves the whole text in tokens[0].
                string[] tokens = System.Text.RegularExpressions.Regex.Split(rawString.ToUpper(), "\r\n");
                // Tokens are read by position, not by key. With fewer than 13 lines the lookup
                // throws, and the catch below returns false, but fields assigned before the
                // missing index keep their new values.
                fm.CapInterval = GetIntValue(tokens[0], "CAP_INTERVAL_TYPE=");
                fm.CapGoodness = GetDoubleValue(tokens[1], "CAP_GOODNESS_TYPE=");
                fm.CapBlur = GetDoubleValue(tokens[2], "CAP_BLUR_TYPE=");
                fm.RecLiveness = GetDoubleValue(tokens[3], "REC_LIVENESS_TYPE=");
                fm.RecScore = GetDoubleValue(tokens[4], "REC_SCORE_TYPE=");
                fm.RecTimes = GetIntValue(tokens[5], "REC_TIMES_TYPE=");
                fm.RecDistance = GetIntValue(tokens[6], "REC_DISTANCE_TYPE=");
                fm.FaceExpos = GetIntValue(tokens[7], "FACE_EXPOS_TYPE=");
                fm.TempOffset = GetDoubleValue(tokens[8], "TEMP_OFFSET_TYPE=");
                fm.RelayTime = GetIntValue(tokens[9], "RELAY_TIME_TYPE=");
                fm.RelayState = GetIntValue(tokens[10], "RELAY_STATE_TYPE=");
                fm.IOMode = GetIntValue(tokens[11], "IO_MODE_TYPE=");
                fm.TempDetectMode = GetIntValue(tokens[12], "TEMP_DETECT_MODE_TYPE=");
                return true;
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine("Error occurred, please check error code. #26420_2 {0}", ex.Source);
                return false;
            }
        }
    }
}
