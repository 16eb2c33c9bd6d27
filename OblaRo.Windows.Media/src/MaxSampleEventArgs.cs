/*
 * Event data holding a minimum and a maximum sample value, both fixed by the constructor, which
 * takes the minimum first and the maximum second.
 */
namespace OblaRo.Windows.Media {

    using System;

    public class MaxSampleEventArgs : EventArgs {

        #region Constructors

        public MaxSampleEventArgs(float minValue, float maxValue) {
            MaxSample = maxValue;
            MinSample = minValue;
        }

        #endregion

        #region Properties

        public float MaxSample { get; private set; }

        public float MinSample { get; private set; }

        #endregion

    }

}
