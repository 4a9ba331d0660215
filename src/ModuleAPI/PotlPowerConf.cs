/*
 * Bundles a per-antenna default power array with one power value for each named protocol, all
 * fixed by the constructor and read back through getters.
 */
namespace LanmeBex
{
    public class PotlPowerConf
    {
        internal AntPower[] DefPwrs;
        internal float pwrgen2;
        internal float pwr180006b;
        internal float pwripx256;
        internal float pwripx64;

        /// <summary>
        /// The assignment order differs from the argument order, but each value still lands in its
        /// matching field. DefPwrs_ is stored by reference, not copied.
        /// </summary>
        public PotlPowerConf(AntPower[] DefPwrs_, float pwrgen2_, float pwr180006b_, float pwripx256_, float pwripx64_)
        {
            this.DefPwrs = DefPwrs_;
            this.pwrgen2 = pwrgen2_;
            this.pwripx256 = pwripx256_;
            this.pwripx64 = pwripx64_;
            this.pwr180006b = pwr180006b_;
        }

        /// <summary>
        /// Returns the stored array itself, so callers can change its elements.
        /// </summary>
        public AntPower[] DefaultPwrs
        {
            get
            {
                return DefPwrs;
            }
        }

        public float PwrGen2
        {
            get
            {
                return pwrgen2;
            }
        }

        public float Pwr180006B
        {
            get
            {
                return pwr180006b;
            }
        }

        public float PwrIpx256
        {
            get
            {
                return pwripx256;
            }
        }

        public float PwrIpx64
        {
            get
            {
                return pwripx64;
            }
        }


    }
}
