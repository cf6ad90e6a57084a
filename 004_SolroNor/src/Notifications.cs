/*
 * Delivers one message two ways: as a Windows toast and as an email request posted as JSON to a
 * notification web service. Notifications builds both from the same title and body parts. Send
 * shows the toast before sending the email, so a toast failure stops the email. The email body
 * wraps each part in HTML tags, with the closing tags derived from the opening ones.
 */
using System;
using System.Net;
using System.IO;
using DALRITRO.Helpers;
using Newtonsoft.Json;
using Microsoft.Toolkit.Uwp.Notifications;

namespace SolroNor
{
  public class Notifications
  {
    public NotificationType type { get; set; }
    public NotificationToast toast { get; set; }
    public NotificationEmail email { get; set; }
    /// <summary>
    /// When true, Send catches any exception and returns its message instead of throwing it.
    /// </summary>
    public bool suppressErrors { get; set; }

    public Notifications(NotificationType prmType, string prmEmail, string prmTitle, string[] prmBodyParts, string[] prmHtmlTags, bool prmSuppressErrors)
    {
      type = prmType;
      // The toast gets the plain body parts joined by spaces, without the HTML tags used for the
      // email.
      toast = new NotificationToast(prmTitle, string.Join(" ", prmBodyParts));
      email = new NotificationEmail(prmType, prmEmail, prmTitle, prmBodyParts, prmHtmlTags);
      suppressErrors = prmSuppressErrors;
    }

    /// <summary>
    /// Returns the service response text, "Invalid email" when the address fails validation, an
    /// exception message when errors are suppressed, or an empty string when email is null.
    /// </summary>
    public string Send()
    {
      string status = string.Empty;
      try
      {
        if (toast != null)
        {
          toast.Show();
        }
        if (email != null)
        {
          status = email.Send();
        }
      } catch(Exception e)
      {
        if (!suppressErrors)
        {
          throw (e);
        }
        status = AppShared.ExceptionMessage(e);
      }
      return status;
    }

    public enum NotificationType { Success = 1, Warning = 2, Error = 3, Debug = 4, Sync = 5 } ;
  }

  public class NotificationEmail
  {
    /// <summary>
    /// Read from the app config on each access, so a config change takes effect on the next send.
    /// </summary>
    static string serviceUrl => Program.appConfig.NotificationServiceUrl;
    const string serviceKey = "<SERVICE_KEY>";
    const string serviceVersion = "1.0.8";      // update for deployment
    public Notifications.NotificationType type { get; set; }
    public string email { get; set; }
    public string subject { get; set; }
    public string body { get; set; }

    public NotificationEmail(Notifications.NotificationType prmType, string prmEmail, string prmSubject, string[] prmBodyParts, string[] prmHtmlTags)
    {
      this.type = prmType;
      this.email = prmEmail;
      this.subject = prmSubject;
      this.body = string.Empty;
      string openTag = string.Empty;
      for (int i = 0; i < prmBodyParts.Length; i++)
      {
        // When prmHtmlTags is shorter than prmBodyParts, the last tag given is reused for the
        // remaining parts. With no tags, parts are added bare.
        if (prmHtmlTags.Length > i)
        {
          openTag = prmHtmlTags[i];
        }
        // Commas separate nested tags. For example, tag "<b>,<i>" and part "Hi" give
        // "<b><i>Hi</i></b>".
        body += openTag.Replace(",", string.Empty) + prmBodyParts[i] + CloseTags(openTag);
      }
    }

    public string Send()
    {
      string status = "Invalid email";
      if (AppShared.IsValidEmail(this.email))
      {
        HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(serviceUrl);
        httpWebRequest.ContentType = "application/json";
        httpWebRequest.Method = "POST";

        // Each value is written as an escaped JSON string, so quotes, backslashes and line breaks
        // in the text keep the request valid.
        string json = "{" +
          "\"recipient\": " + JsonConvert.ToString(this.email) + "," +
          "\"subject\": " + JsonConvert.ToString(this.subject) + "," +
          "\"body\": " + JsonConvert.ToString(this.body) + "," +
          "\"type\": " + JsonConvert.ToString(Enum.GetName(typeof(Notifications.NotificationType), this.type).ToLower()) + "," +
          "\"pass\": " + JsonConvert.ToString(serviceKey) + "," +
          "\"ver\": " + JsonConvert.ToString(serviceVersion) + "," +
          "\"computer\": " + JsonConvert.ToString(System.Environment.MachineName) + "," +
          "\"user\": " + JsonConvert.ToString(System.Environment.UserName) + "," +
          "\"windows\": " + JsonConvert.ToString(System.Environment.OSVersion?.ToString()) +
        "}";

        // The type field is the lowercased enum name, so Warning is sent as "warning". Disposing
        // the writer closes the request stream before the response is requested.
        using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
        {
          streamWriter.Write(json);
        }

        // An error status from the service surfaces as a WebException, which Notifications.Send
        // either rethrows or turns into the returned status.
        HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
        using (var streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
        {
          status = streamReader.ReadToEnd();
        }
      }
      return status;
    }

    private string CloseTags(string tag)
    {
      string closeTags = string.Empty;
      string[] tagArray = tag.Split(',');
      // Walks the tags in reverse so nesting closes innermost first. For example, "<b>,<i>"
      // becomes "</i></b>".
      for (int i = tagArray.Length - 1; i >= 0; i--)
      {
        closeTags += tagArray[i].Replace("<", "</");
      }
      return closeTags;
    }
  }

  public class NotificationToast
  {
    const string ACTION_NAME = "viewConversation";
    const string CONVERSATION_ID = "9813";

    public ToastContentBuilder tcb { get; set; }
    public string actionName { get; set; }
    public string conversationId { get; set; }
    public string title { get; set; }
    public string body { get; set; }

    public NotificationToast(string prmTitle, string prmBody)
    {
      this.title = prmTitle;
      this.body = prmBody;
      // Both arguments are attached to every toast built here.
      this.tcb = new ToastContentBuilder().AddArgument("action", ACTION_NAME).AddArgument("conversationId", CONVERSATION_ID);

      // The toast shows two text lines, the title followed by the body.
      this.tcb.AddText(this.title);
      this.tcb.AddText(this.body);
    }

    public void Show()
    {
      this.tcb.Show();
    }
  }
}
