/*
 * Sets up a modal input prompt through a fluent Builder and shows it as a PromptWindow. Each
 * Builder method writes one field on a single Prompt instance and returns the builder. Build
 * returns that same instance, so later builder calls still change it. Show runs the dialog
 * synchronously on the application dispatcher and packs the outcome into a PromptResult.
 */
using System.Collections.Generic;
using System.Windows;

namespace CyvoVel.WPF
{
	public class Prompt
	{
		internal string mTitle;
		internal string mMessage;
		internal string mImageSource;
		internal string mValue;
		internal string mError;
		internal Window mOwner;
		internal string mConfirmText;
		internal string mCancelText;
		internal int mMaxLength;
		internal string mRegex;

		/// <summary>
		/// Private, so instances come only from Builder.
		/// </summary>
		private Prompt() { }

		public class Builder
		{
			private Prompt mPrompt;

			public Builder()
			{
				mPrompt = new Prompt();
			}

			public Prompt.Builder Title(string title)
			{
				mPrompt.mTitle = title;
				return this;
			}

			public Prompt.Builder Message(string message)
			{
				mPrompt.mMessage = message;
				return this;
			}

			public Prompt.Builder Image(string imgSource)
			{
				mPrompt.mImageSource = imgSource;

				return this;
			}

			public Prompt.Builder Owner(Window owner)
			{
				mPrompt.mOwner = owner;
				return this;
			}

			public Prompt.Builder Value(string value)
			{
				mPrompt.mValue = value;
				return this;
			}

			public Prompt.Builder Error(string error)
			{
				mPrompt.mError = error;
				return this;
			}

			public Prompt.Builder ConfirmText(string text)
			{
				mPrompt.mConfirmText = text;
				return this;
			}

			public Prompt.Builder CancelText(string text)
			{
				mPrompt.mCancelText = text;
				return this;
			}

			public Prompt.Builder MaxLength(int length)
			{
				mPrompt.mMaxLength = length;
				return this;
			}

			public Prompt.Builder Regex(string pattern)
			{
				mPrompt.mRegex = pattern;
				return this;
			}

			public Prompt Build()
			{
				return mPrompt;
			}
		}

		public PromptResult Show()
		{
			PromptResult pr = new PromptResult();
			// Dispatcher.Invoke blocks until the dialog closes, so pr already holds the result
			// when it is returned.
			Application.Current.Dispatcher.Invoke(() => {
				PromptWindow p = new PromptWindow(this);
				var result = p.ShowDialog();
				// A null or false dialog result counts as Cancel. Value is read from the input box
				// in either case.
				pr = new PromptResult()
				{
					Result = result.GetValueOrDefault() ? PromptResultType.OK : PromptResultType.Cancel,
					Value = p.InputBox.Text
				};
			});
			return pr;
		}
	}
}
