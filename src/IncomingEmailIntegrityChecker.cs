/*
 * Declares a class whose Start method has an empty body.
 */
using MqCenCore;
using MqRulesNET;
using MqUtilsNET;

namespace MqMailCheck
{
    class IncomingEmailIntegrityChecker
    {

         
        public void Start()
        {
        }

         


    }

}
