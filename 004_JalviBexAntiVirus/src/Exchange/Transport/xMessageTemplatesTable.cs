/*
 * Serializable record for one message template: active flag, name, subject, body and description.
 */
using System;

namespace JalviBex.AntiVirus.Exchange.Transport
{
	[Serializable]
	public class xMessageTemplatesTable
	{
		public int MessageTemplateActive;
		public string MessageTemplateName;
		public string MessageTemplateSubject;
		public string MessageTemplateBody;
		public string MessageTemplateDescription;
	}
}
