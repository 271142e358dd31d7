/*
 * Declares an empty abstract base whose constructor only derived classes can call.
 */
namespace LORDALIX.LIAM
    {
    public abstract class aLIAMM42Base
        {
        protected aLIAMM42Base()
            {
            }


        }
    }
