/*
 * Builds the exceptions a reader module raises. Each subclass passes a fixed message and an error
 * code to ModuleException, which composes the full text once in its constructor and keeps it for
 * ToString. For any code except bt_can_not_reader, the text gains the code in hex and, if the enum
 * member has an EnumDetailAttribute, its Chinese or English detail, picked by the current thread
 * culture.
 */
using System;

namespace ModuleLibrary
{
    public class ModuleException : Exception
    {
        internal Reader_ErrCode errcode;
        public int ErrCode { get { return (int)errcode; } }
        protected string msgstr = "";
        /// <summary>
        /// BuildMsg is static so it can compose the text before the base constructor runs; msgstr
        /// keeps that text so ToString returns it without the stack trace.
        /// </summary>
        internal ModuleException(string msg, Reader_ErrCode err) : base(BuildMsg(msg, err))
        {
            errcode = err;
            this.msgstr = base.Message;
        }

        private static string BuildMsg(string msg, Reader_ErrCode err)
        {
            string retmsg = "";

            switch (err)
            {
                case Reader_ErrCode.bt_can_not_reader:
                    retmsg = msg + ", can not find reader";
                    break;
                default:
                    // X2 pads to at least two uppercase hex digits, so a code of 10 prints as "0A"
                    // and 26 as "1A".
                    retmsg = msg + ", errcode : " + ((int)err).ToString("X2");
                    var localAttr = err.GetAttribute<EnumDetailAttribute>();
                    if (localAttr != null)
                    {
                        // Ch is chosen only for the exact culture name "zh-CN"; every other
                        // culture gets En.
                        retmsg = retmsg + "(" + (IsChineseSimple() ? localAttr.Ch : localAttr.En) + ")";
                    }
                    break;
            }

            return retmsg;
        }
        public override string ToString()
        {
            return this.msgstr;
        }
        public static bool IsChineseSimple()
        {
            return System.Threading.Thread.CurrentThread.CurrentCulture.Name == "zh-CN";
        }
    }

    public class EnumDetailAttribute : Attribute
    {
        public string Ch { get; set; }
        public string En { get; set; }
    }
    internal static class EnumExtensions
    {
        public static T GetAttribute<T>(this Enum @enum) where T : Attribute
        {
            Type type = @enum.GetType();
            // A value with no named member, such as an undefined number, makes ToString return
            // digits, so GetMember finds nothing and the method returns null.
            var memInfo = type.GetMember(@enum.ToString());
            if (memInfo.Length == 0 || memInfo == null) return default(T);
            var attrs = memInfo[0].GetCustomAttributes(typeof(T), false);
            if (attrs.Length == 0 || attrs == null) return default(T);
            return (T)attrs[0];
        }
    }
    public class FatalInternalException : ModuleException
    {
        internal FatalInternalException(Reader_ErrCode err) : base("Internal error, please reconnect reader", err) {
        }
    }

    public class OpFaidedException : ModuleException
    {
        private string estr_;
        internal OpFaidedException(Reader_ErrCode err) : base("Operation failed", err)
        {
        }
        internal OpFaidedException(Reader_ErrCode err,string estr) : base("Operation failed", err)
        {
            estr_ = estr;
        }

        public override string ToString()
        {
            // The time is taken when ToString is called, not when the exception was created;
            // without a detail string, estr_ is null and prints as empty.
            return base.ToString() + "--" + estr_ + ":" + DateTime.Now.ToString();
        }
    }
    public class HardwareAlertException : ModuleException
    {
        internal HardwareAlertException(Reader_ErrCode err) : base("Hardware alarm, dangerous operation,check the environment", err) { }
    }
}
