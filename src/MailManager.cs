/*
 * Declares an empty mail manager class with only a parameterless constructor.
 */
using Chilkat;
using MqPop;
using MqRulesNET;
using MqCenCore;
using MqUtilsNET;
using VNDBUtils;

namespace MqMailCheck
{
	class MailManager
	{
		public MailManager()
		{
		}
    }
}
