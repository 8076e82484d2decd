/*
 * One publishing step shown in the log. A new Guid per instance identifies it, while Name, Status
 * and Message change as the step progresses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace PublishToVelvoNixAddIn
{
	public class PublishTask
	{
		public enum PublishTaskStatus
		{
			[Description("No status... yet.")]
			None,

			[Description("In progress")]
			InProgress,

			[Description("Done")]
			Done,

			[Description("Canceled")]
			Canceled,

			[Description("Error")]
			Error,

			Warning
		}

		public Guid Id { get; private set; }
		public string Name { get; set; }
		public PublishTaskStatus Status { get; set; }
		public string Message { get; set; }
		public List<PublishTask> Subtasks { get; set; }

		public PublishTask()
		{
			Id = Guid.NewGuid();
		}
	}
}
