using System.Windows;

namespace EyefinityPro
{
    /// <summary>
    /// Represents a grid position or a width x height size.
    /// </summary>
    public struct XY
    {
        public int X
        {
            get { return X_; }
            set
            {
                // XY is a struct, so setting X or Y on a copy, such as one read from a property or
                // array, does not change the original.
                if(value != X_)
                {
                    X_ = value;
                }
                
            }
        }

        public int Y
        {
            get { return Y_; }
            set
            {
                if (value != Y_)
                {
                    Y_ = value;
                }
            }
        }

        public XY(int x, int y)
        {
            X_ = x;
            Y_ = y;
        }

        /// <summary>
        /// This gives the same result as plain struct assignment.
        /// </summary>
        public XY(XY input)
        {
            X_ = input.X_;
            Y_ = input.Y_;
        }

        /// <summary>
        /// Tests for equality between two XY objects
        /// </summary>
        /// <param name="other">XY object to test for equality</param>
        /// <returns>true if objects are equal, false if objects are not equal</returns>
        public bool Equals(XY other)
        {
            bool returnValue = false;

            if (X_ == other.X_ && Y_ == other.Y_)
            {
                returnValue = true;
            }
            return returnValue;
        }

        /// <summary>
        /// Tests for equality between two XY objects
        /// </summary>
        /// <param name="other">object to test for equality</param>
        /// <returns>true if objects are equal, false if objects are not equal</returns>
        public override bool Equals(object other)
        {
            bool returnValue = false;

            // Only a boxed XY can be equal; null or any other type gives false.
            if (other != null && this.GetType() == other.GetType())
            {
                XY otherXY = (XY)other;
                returnValue = Equals(otherXY);
            }

            return returnValue;
        }

        /// <summary>
        /// Used for ObservableCollection.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Equal values always hash equally. (2, 3) and (3, 2) both hash to 6, and any value
            // with a zero component hashes to 0.
            return X_ * Y_;
        }

        /// <summary>
        /// Returns the value as "X x Y".
        /// </summary>
        /// <returns>This value as a string</returns>
        public override string ToString()
        {
            // Example: width 1920, height 1080 gives "1920 x 1080".
            return X_.ToString() + " x " + Y_.ToString();
        }
        private int X_;
        private int Y_;
    }
}
