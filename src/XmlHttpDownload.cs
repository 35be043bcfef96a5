/*
 * Wraps a late-bound MSXML XMLHTTP COM object in a Windows Forms control that downloads a URL
 * asynchronously, then either saves the response body to a file or decodes it to text. Callers use
 * Open, which creates a fresh COM object, then optionally SetRequestHeader, then Send, which
 * starts timer1. Each tick polls ReadyState; once it reaches 4, the tick maps the HTTP status
 * through the DownState table, stores or decodes the body and raises OnDateArrived or OnDateErr.
 * The properties ending in Now read straight from the live COM object, while DownStatusInfo,
 * ResponseText and DownOK hold results captured by the completing tick.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.VisualBasic;

namespace gartevo
{
    /// <summary>
    /// The control has no visible UI and timer1 is its only component. A Windows Forms timer ticks
    /// on the UI thread, so polling, file writes and every event raised here run on that thread.
    /// </summary>
    public class XmlHttpDownload : UserControl
    {
        private System.Windows.Forms.Timer timer1;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Fills DownState with a description for each standard HTTP status code from 100 to 505,
        /// indexed directly by the numeric code; every code not listed keeps a null slot.
        /// </summary>
        private void 载入XMLhttp状态表()
        {
            DownState[100] = "客户必须继续发出请求";
            DownState[101] = "客户要求服务器根据请求转换HTTP协议版本";
            DownState[200] = "交易成功";
            DownState[201] = "提示知道新文件的URL";
            DownState[202] = "接受和处理?但处理未完成";
            DownState[203] = "返回信息不确定或不完整";
            DownState[204] = "请求收到，但返回信息为空";
            DownState[205] = "服务器完成了请求，用户代理必须复位当前已经浏览过的文件";
            DownState[206] = "服务器已经完成了部分用户的GET请求";
            DownState[300] = "请求的资源可在多处得到";
            DownState[301] = "删除请求数据";
            DownState[302] = "在其他地址发现了请求数据";
            DownState[303] = "建议客户访问其他URL或访问方式";
            DownState[304] = "客户端已经执行了GET，但文件未变化";
            DownState[305] = "请求的资源必须从服务器指定的地址得到";
            DownState[306] = "前一版本HTTP中使用的代码，现行版本中不再使用";
            DownState[307] = "申明请求的资源临时性删除";
            DownState[400] = "错误请求，如语法错误";
            DownState[401] = "请求授权失败";
            DownState[402] = "保留有效ChargeTo头响应";
            DownState[403] = "请求不允许";
            DownState[404] = "没有发现文件?查询或URl";
            DownState[405] = "用户在Request -Line字段定义的方法不允许";
            DownState[406] = "根据用户发送的Accept拖，请求资源不可访问";
            DownState[407] = "类似401，用户必须首先在代理服务器上得到授权";
            DownState[408] = "客户端没有在用户指定的饿时间内完成请求";
            DownState[409] = "对当前资源状态，请求不能完成";
            DownState[410] = "服务器上不再有此资源且无进一步的参考地址";
            DownState[411] = "服务器拒绝用户定义的Content -Length属性请求";
            DownState[412] = "一个或多个请求头字段在当前请求中错误";
            DownState[413] = "请求的资源大于服务器允许的大小";
            DownState[414] = "请求的资源URL长于服务器允许的长度";
            DownState[415] = "请求资源不支持请求项目格式";
            DownState[416] = "请求中包含Range请求头字段，在当前请求资源范围内没有range指示值，请求也不包含If-Range请求头字段";
            DownState[417] = "服务器不满足请求Expect头字段指定的期望值，如果是代理服务器，可能是下一级服务器不能满足请求";
            DownState[500] = "服务器产生内部错误";
            DownState[501] = "服务器不支持请求的函数";
            DownState[502] = "服务器暂时不可用，有时是为了防止发生系统过载";
            DownState[503] = "服务器过载或暂停维修";
            DownState[504] = "关口过载，服务器使用另一个关口或服务来响应用户，等待时间设定值较长";
            DownState[505] = "服务器不支持或拒绝支请求头中指定的HTTP版本";
        }

        /// <summary>
        /// Indexed by status code, so status 404 reads DownState[404]. The length 6000 bounds which
        /// statuses timer1_Tick will look up, and an unfilled slot such as 299 reads as null.
        /// </summary>
        private string[]  DownState=new string[6000];

        /// <summary>
        /// Written only when a request completes: a description for listed codes, null for unlisted
        /// codes under 6000, and "" for statuses outside 0–5999.
        /// </summary>
        private string m_DownStatusInfo = "";

        //公开HTTP状态码的解释
        public  string DownStatusInfo
        {
            get
            {
                return m_DownStatusInfo;
            }
        }

        /// <summary>
        /// Both Open overloads set this to true, and Send copies it into timer1.Enabled, so polling
        /// starts only for asynchronous requests.
        /// </summary>
        private bool m_Async = true;

        private string m_SaveFile="";
    	
        public string SaveFile
        {
            get
            {
                return m_SaveFile;
            }
            set
            {
                m_SaveFile = value;
            }
        }
    	
        /// <summary>
        /// Becomes true once the completing tick has finished, whether the result was success, an
        /// HTTP error or a failed save, so it means finished rather than succeeded; Open resets it
        /// to false.
        /// </summary>
        private bool m_DownOK = false;

        public bool DownOK
        {
            get
            {
                return m_DownOK;
            }
        }
    	
        /// <summary>
        /// Holds DateTime.Now.Ticks, in 100-nanosecond units, taken just before each send; it stays
        /// 0 until the first Send.
        /// </summary>
        private long m_StartTime = 0;

        public long 开始下载时间
        {
            get
            {
                return m_StartTime;
            }
        }
    	
        private string m_url = "";

        public string Url
        {
            get
            {
                return m_url;
            }
        }

        /// <summary>
        /// OnDateArrived fires for status 200 after the body is saved or decoded. OnDateErr fires
        /// for any other status or a failed save. OnReadyStateChange fires on every tick, even when
        /// the state has not changed. All three pass on the tick's EventArgs.
        /// </summary>
        public event EventHandler OnDateArrived;
        public event EventHandler OnReadyStateChange;
        public event EventHandler OnDateErr;
        

        /// <summary>
        /// Null before the first Open and after Close. Because it is dynamic, every member call
        /// binds at run time, and a call made while it is null throws.
        /// </summary>
        private dynamic m_xmlDown;

        /// <summary>
        /// Unguarded, so it throws when no request is open; 4 is the completed state that
        /// timer1_Tick waits for.
        /// </summary>
        public long ReadyStateNow
        {
            get
            {
                return (long)(m_xmlDown.ReadyState);
            }
        }

        private string m_ResponseText = "";

        private long m_index = 0;
        public long CoIndex
        {
            get
            {
                return m_index;
            }
            set
            {
                m_index = value;
            }
        }

        private string m_WebCode = "utf-8";
        public string WebCode
        {
            get
            {
                return m_WebCode;
            }
            set
            {
                m_WebCode = value;
            }
        }

        /// <summary>
        /// This field is private and assigned only here, so it stays 1 and saving always takes the
        /// FileStream branch; 0 would select the ADODB.Stream branch.
        /// </summary>
        private long m_SaveFileMode = 1;

        public long StatusNow
        {
            get
            {
                long StatusNow = 0;
                // Any failure, such as no open request or a status not yet available, is swallowed
                // and reported as 0.
                try
                {
                    StatusNow = (long)(m_xmlDown.Status);
                }
                catch (Exception )
                {
                 
                }
                return StatusNow;
            }
        }

        public string StatusTextNow
        {
            get
            {
                string StatusTextNow = "";
                // Failures are swallowed in the same way as StatusNow, yielding "".
                try
                {
                    StatusTextNow = (string)(m_xmlDown.StatusText);
                }
                catch (Exception)
                {

                }
                return StatusTextNow;
            }
        }

        /// <summary>
        /// This and the header getters below have no guard and return whatever the COM object
        /// reports for that header name, so they throw when no request is open.
        /// </summary>
        public string getResponseHeaderNowServer
        {
            get
            {
                return (string)(m_xmlDown.getResponseHeader("Server"));
            }
        }

        public string getResponseHeaderNowContent_Type
        {
            get
            {
                return (string)(m_xmlDown.getResponseHeader("Content-Type"));
            }
        }

        public string getResponseHeaderNowContent_Length
        {
            get
            {
                return (string)(m_xmlDown.getResponseHeader("Content-Length"));
            }
        }

        public string getResponseHeaderNowContent_Location
        {
            get
            {
                return (string)(m_xmlDown.getResponseHeader("Content-Location"));
            }
        }

        public string getResponseHeaderNowContent_Disposition
        {
            get
            {
                return (string)(m_xmlDown.getResponseHeader("Content-Disposition"));
            }
        }

        //全部响应头
        public string GetAllResponseHeadersNow
        {
            get
            {
                return (string)(m_xmlDown.GetAllResponseHeaders());
            }
        }

        //响应实体-二进制
        public byte[] ResponseBodyNow
        {
            get
            {
                return (byte[])(m_xmlDown.ResponseBody);
            }
        }

        //响应实体-文本
        public string ResponseTextNow
        {
            get
            {
                return (string)(m_xmlDown.ResponseText);
            }
        }

        /// <summary>
        /// Unlike ResponseTextNow, this is a copy captured when a 200 response finishes and is not
        /// saved to a file. Open does not clear it, so a download saved to disk leaves the previous
        /// text in place.
        /// </summary>
        public string ResponseText
        {
            get
            {
                return m_ResponseText;
            }
        }

        /// <summary>
        /// Creates the first ProgID in a newest-to-oldest list that instantiates on this machine,
        /// swallowing each failure and moving on to the next.
        /// </summary>
        private object 创建XMLHTTP对象(bool Server端)
        {
            dynamic XMLHttpObj = null;
            int conTimeOut = 0;//指示因未建立连接而取消请求前经过的超时时间（以毫秒为单位）。 默认值为 0（没有超时）。 
            int sendTimeout = 0;//指示因未接收到响应而取消请求前经过的超时时间（以毫秒为单位）。 默认值为 0（没有超时）。 
            int receiveTimeout = 120000;//指示因未接收到响应而取消请求前经过的超时时间（以毫秒为单位）。 默认值为 0（没有超时）。 
            int resolveTimeout = 60000;//指示因代理或服务器名称解析而取消请求前经过的超时时间（以毫秒为单位）。 默认值为 0（没有超时）。 
            // Only the server-side branch sets timeouts on the object it creates.
            if (Server端)
            {
                  if (XMLHttpObj == null)
                  {
                      try
                      { //老的没法管理超时时间所有优先用MSXML2.ServerXMLHTTP write on 2010-7-16
                          XMLHttpObj = Interaction.CreateObject("MSXML2.ServerXMLHTTP.6.0");
                      }
                      catch (Exception )
                      {
                          
                      }
                  }
                  if (XMLHttpObj == null)
                  {
                      try
                      { //老的没法管理超时时间所有优先用MSXML2.ServerXMLHTTP write on 2010-7-16
                          XMLHttpObj = Interaction.CreateObject("MSXML2.ServerXMLHTTP.5.0");
                      }
                      catch (Exception )
                      {
                          
                      }
                  }
                  if (XMLHttpObj == null)
                  {
                      try
                      { //老的没法管理超时时间所有优先用MSXML2.ServerXMLHTTP write on 2010-7-16
                          XMLHttpObj = Interaction.CreateObject("MSXML2.ServerXMLHTTP.4.0");
                      }
                      catch (Exception )
                      {
                          
                      }
                  }
                  if (XMLHttpObj == null)
                  {
                      try
                      { //老的没法管理超时时间所有优先用MSXML2.ServerXMLHTTP write on 2010-7-16
                          XMLHttpObj = Interaction.CreateObject("MSXML2.ServerXMLHTTP.3.0");
                      }
                      catch (Exception )
                      {
                          
                      }
                  }
                  if (XMLHttpObj == null)
                  {
                      try
                      { //老的没法管理超时时间所有优先用MSXML2.ServerXMLHTTP write on 2010-7-16
                          XMLHttpObj = Interaction.CreateObject("MSXML2.ServerXMLHTTP");
                      }
                      catch (Exception )
                      {
                          
                      }
                  }
                  // setTimeouts takes four millisecond values: resolve, connect, send and receive.
                  // Failure to set them is ignored.
                  if (XMLHttpObj != null)
                  {
                      try
                      { //设置超时
                          conTimeOut = 10000;
                          sendTimeout = 10000;
                          receiveTimeout = 120000;//指示因未接收到响应而取消请求前经过的超时时间（以毫秒为单位）。 默认值为 0（没有超时）。 
                          resolveTimeout = 60000;
                          XMLHttpObj.setTimeouts(resolveTimeout, conTimeOut, sendTimeout, receiveTimeout);
                      }
                        catch(Exception)
                       {
                       } 
                  }
             }
             else
             {
                  // The client-side chain runs from MSXML2.XMLHTTP.6.0 down to the
                  // version-independent names, ending with Microsoft.XMLHTTP.
                  if (XMLHttpObj == null)
                  {
                      try
                      {
                          XMLHttpObj = Interaction.CreateObject("MSXML2.XMLHTTP.6.0");
                      }
                      catch (Exception )
                      {
                      }
                  }
                  if (XMLHttpObj == null)
                  {
                      try
                      {
                          XMLHttpObj = Interaction.CreateObject("MSXML2.XMLHTTP.5.0");
                      }
                      catch (Exception )
                      {
                          
                      }
                  }
                  if (XMLHttpObj == null)
                  {
                      try
                      {
                          XMLHttpObj = Interaction.CreateObject("MSXML2.XMLHTTP.4.0");
                      }
                      catch (Exception )
                      {
                          
                      }
                  }
                  if (XMLHttpObj == null)
                  {
                      try
                      {
                          XMLHttpObj = Interaction.CreateObject("MSXML2.XMLHTTP.3.0");
                      }
                      catch (Exception )
                      {
                          
                      }
                  }
                  if (XMLHttpObj == null)
                  {
                      try
                      {
                          XMLHttpObj = Interaction.CreateObject("MSXML2.XMLHTTP.2.6");
                      }
                      catch (Exception )
                      {
                          
                      }
                  }
                  if (XMLHttpObj == null)
                  {
                      try
                      {
                          XMLHttpObj = Interaction.CreateObject("MSXML2.XMLHTTP");
                      }
                      catch (Exception )
                      {
                          
                      }
                  }
                  if (XMLHttpObj == null)
                  {
                      try
                      {
                          XMLHttpObj = Interaction.CreateObject("Microsoft.XMLHTTP");
                      }
                      catch (Exception )
                      {
                          
                      }
                  }
              }
             // Null when no ProgID could be created; Open then throws on its open call.
             return XMLHttpObj;
        }

 
        public XmlHttpDownload()
        {
            // The timer is created here, and it is kept disabled until Send so that no tick polls
            // a COM object that does not yet exist.
            InitializeComponent();
            m_DownOK = false;
            timer1.Enabled = false;

            // The status table has to be filled before any request completes, because timer1_Tick
            // reads it.
            载入XMLhttp状态表();
        }

        private void XmlHttpDownload_Load(object sender, EventArgs e)
        {

        }

        
 

        private void bindingSource1_CurrentChanged(object sender, EventArgs e)
        {

        }

    	
        /// <summary>
        /// Polls the COM object, since completion is not delivered as a callback. Each tick reports
        /// progress, and the first tick that sees ReadyState 4 finishes the download exactly once.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            if (OnReadyStateChange != null)
            {
                OnReadyStateChange(this, e);
            }

            if (m_xmlDown.ReadyState == 4)
            {
                // Disabling the timer before any handler or file I/O runs stops later ticks from
                // handling the same completed response again.
                timer1.Enabled = false;
                long Status = (long)(m_xmlDown.Status);
                // Bounds check before indexing: status 404 reads its entry, while a value such as
                // 12029 or a negative number falls to the else branch.
                if (Status >= 0 && Status < DownState.Length)
                {
                    m_DownStatusInfo = DownState[(int)Status];
                }
                else
                {
                    m_DownStatusInfo = "";
                }
                if (Status == 200)
                {
                    object Body = m_xmlDown.ResponseBody;
                    // A body is written only when a save path was given; with an empty path, or a
                    // null body, the response is decoded to text instead.
                    if (Body != null && m_SaveFile != "")
                    {
                        try
                        {
                            // The FileStream branch opens with FileMode.CreateNew, which throws if
                            // the file already exists, so any earlier copy is removed first.
                            if (System.IO.File.Exists(m_SaveFile))
                            {
                                System.IO.File.Delete(m_SaveFile);
                            }


                            if (m_SaveFileMode == 0)
                            {
                                ADODB.Stream objStream = new ADODB.Stream();

                                objStream.Type=ADODB.StreamTypeEnum.adTypeBinary;
                                objStream.Mode =ADODB.ConnectModeEnum.adModeReadWrite;
                                objStream.Open();
                                objStream.Write(m_xmlDown.ResponseBody);
                                // adSaveCreateOverWrite replaces an existing file, so this path
                                // does not depend on the delete above.
                                objStream.SaveToFile(m_SaveFile, ADODB.SaveOptionsEnum.adSaveCreateOverWrite);
                                objStream.Close();
                                objStream = null;
                            }
                            else if (m_SaveFileMode == 1)
                            {
                                FileStream stream =	new FileStream(m_SaveFile, System.IO.FileMode.CreateNew);
                                BinaryWriter writer =	new BinaryWriter(stream);
                                writer.Write((byte[])m_xmlDown.responseBody);
                                writer.Close();
                                stream.Close();
                            }
                        }
                        catch (Exception )
                        {
                            // The file was not saved, so this ends as an error, not as arrived.
                            if (OnDateErr != null)
                            {
                                OnDateErr(this, e);
                            }
                            // The download still counts as finished, so pollers of DownOK stop
                            // waiting. The early return skips OnDateArrived.
                            m_DownOK = true;
                            return;
                        }
                   }
                   else
                   {
                       // Decodes the raw body with the charset named by WebCode, which defaults to
                       // utf-8.
                       m_ResponseText = ADODBStreamObj2Txt(m_xmlDown.responseBody, WebCode);
                       // This value replaces the one above, so ResponseText holds the Encoding
                       // decode with leading and trailing whitespace trimmed. GetEncoding throws
                       // for an unknown charset name, and no handler here catches that.
                       m_ResponseText = System.Text.Encoding.GetEncoding(WebCode).GetString((byte[])(m_xmlDown.responseBody)).Trim();
                   }

                    if (OnDateArrived != null)
                    {
                        OnDateArrived(this, e);
                    }
                }
                else
                {
                    if (OnDateErr != null)
                    {
                        OnDateErr(this, e);
                    }
                }
                // Reached for both the 200 path and the error-status path; only a failed save
                // returns earlier.
                m_DownOK = true;
            }
        }

        //解码
        public string ADODBStreamObj2Txt(object ob, string charset)
        {
            // Converts a byte body to text by writing it into an ADODB stream in binary mode, then
            // rereading the same bytes as text in the requested charset.
            string result = "";
            try
            {
                ADODB.Stream objS = new ADODB.Stream();

                objS.Type = ADODB.StreamTypeEnum.adTypeBinary;
                objS.Mode = ADODB.ConnectModeEnum.adModeReadWrite;
                objS.Open();
                objS.Write(ob);
                // ADO allows the stream Type to change only at position 0, so the stream is
                // rewound before it is switched from binary to text.
                objS.Position = 0;
                objS.Type = ADODB.StreamTypeEnum.adTypeText;
                objS.Charset = charset;
                result = objS.ReadText();
                objS.Close();
                objS = null;

            }
            catch (Exception )
            {
            }
            // Any failure, such as an unknown charset or a non-binary input, yields "" rather than
            // an exception.
            return result;

        }
    	
        private void XmlHttpDownload_ControlRemoved(object sender, ControlEventArgs e)
        {
            // Stops polling and aborts any request in progress when the control is removed.
            Close();
        }

        /// <summary>
        /// Each Open creates a fresh COM object and discards the previous one without calling
        /// abort. m_Async is always true, and it is passed as open's async flag, so send returns
        /// immediately and completion is picked up by the timer.
        /// </summary>
        public void Open(string method,string url,string sSavePath)
        {
            // Resets the finished flag and records the URL; since Send has not yet run, no tick
            // can see the new object before open is called.
            m_DownOK = false;
            m_url = url;
            m_Async = true;
            m_SaveFile = sSavePath;
            m_xmlDown = 创建XMLHTTP对象(false);
            m_xmlDown.open(method, m_url,m_Async);
        }

        /// <summary>
        /// This overload leaves SaveFile unchanged, so a path set earlier, by a previous Open or
        /// the property, still makes the body go to disk.
        /// </summary>
        public void Open(string method, string url)
        {
            m_DownOK = false;
            m_url = url;
            m_Async = true;
            m_xmlDown = 创建XMLHTTP对象(false);
            m_xmlDown.open(method, m_url, m_Async);
        }

        /// <summary>
        /// Requires an opened request: m_xmlDown must exist, so call this after Open and before
        /// Send.
        /// </summary>
        public void SetRequestHeader(string Header, string Value)
        {
            m_xmlDown.SetRequestHeader(Header, Value);
        }

        public void Send(string txt)
        {
            // The timer is enabled before send, so a request that completes immediately is still
            // picked up on the next tick. For example, the timer's default 100 ms interval means
            // completion is noticed within about one interval.
            timer1.Enabled = m_Async;
            m_StartTime = DateTime.Now.Ticks;
            m_xmlDown.send(txt);
        }

        public void Send()
        {
            timer1.Enabled = m_Async;
            m_StartTime = DateTime.Now.Ticks;
            m_xmlDown.send();
        }
    	
        /// <summary>
        /// Raises no events and leaves DownOK unchanged, so a cancelled download does not look
        /// finished.
        /// </summary>
        public void Close()
        {
            // The timer is stopped before the object is cleared, because a tick that ran after
            // m_xmlDown became null would throw when it read ReadyState.
            timer1.Enabled = false;
            if (m_xmlDown!=null)
            {
                m_xmlDown.abort();
            }
            m_xmlDown = null;
        }

        /// <summary>
        /// The timer's Interval is never set, so it keeps the Windows Forms default of 100 ms, and
        /// Enabled stays false until the constructor and Send change it.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // timer1
            // 
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // XmlHttpDownload
            // 
            this.Name = "XmlHttpDownload";
            this.Load += new System.EventHandler(this.XmlHttpDownload_Load);
            this.ResumeLayout(false);
        }
	
    }
}
