using System;
using System.Threading;
using System.Security.Permissions;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;


namespace nsoftware.RaldaRix {
	using SshClient;
	
	
	/// <summary>The RaldaRix Sshplex component.</summary>
	[DefaultEvent("OnUploadComplete")]
	[LicenseProvider(typeof(SshplexExtraValues))]
	public class Sshplex : System.ComponentModel.Component, SshClient.IRaldaRixCore, SshClient.IScpConfiguration {
		private static readonly object licenseManagerLock = new object();
		private static object httpCtx = null;
		
		private SshClient.ExecutionContext obj;
		private object syncObj;
		private string rtk;

		private static object GetHttpContext() {
			try {
				return httpCtx ?? GetHttpContextBase();
			} catch {
				return null;
			}
		}

		private static object GetHttpContextBase() {
			return null;
		}
		
		public Sshplex() : this((IContainer) null, (string) null) {}

		public Sshplex(IContainer container) : this(container, (string) null) {}

		public Sshplex(string rtk) : this((IContainer) null, rtk) {}

		private bool rtk_pass = false;

		public Sshplex(IContainer container, string rtk) {
			if (container != null) container.Add(this);
			
			try {
				syncObj = new object();
				obj = new SshClient.ExecutionContext(this, syncObj);
				((SshClient.IEngineBase) obj).r("RaldaRix");
				((SshClient.IEngineBase) obj).d("8669");
				obj.W(0);
				obj.c("0600");
				obj.y("");
				obj.uC(0);
				obj.x(false);
				obj.V("");
				obj.S("");
				obj.g(2);
				((SshClient.IAlgorithmSettings) obj).V("none,zlib");
				((SshClient.IAlgorithmSettings) obj).y("aes256-ctr,aes192-ctr,aes128-ctr,aes256-cbc,aes192-cbc,aes128-cbc,3des-ctr,3des-cbc,blowfish-cbc,arcfour256,arcfour128,arcfour,cast128-cbc,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com");
				((SshClient.IAlgorithmSettings) obj).r("");
				((SshClient.IAuthSettings) obj).y("");
				obj.d(22);
				obj.x("");
				obj.n(0L);
				obj.uR(60);
			} catch (EngineException) {}

			
			if (rtk != null) {
				this.rtk = rtk;
				RTKCheck();
			}
			else if (GetHttpContext() != null && System.ComponentModel.LicenseManager.CurrentContext.UsageMode == System.ComponentModel.LicenseUsageMode.Runtime) {
				lock (typeof(LicenseManager)) {
					LicenseContext prev = LicenseManager.CurrentContext;
					try {
                        LicenseManager.CurrentContext = new RuntimeLicenseContext();
                        LicenseManager.LockContext(licenseManagerLock);
                        LicenseManager.Validate(typeof(Sshplex), this);
                    }
                    catch (Exception) { }
					finally {
                        LicenseManager.UnlockContext(licenseManagerLock);
                        LicenseManager.CurrentContext = prev; 
                    }
				}
			}
			else {
				lob = LicenseManager.Validate(typeof(Sshplex), this);
			}
		}
		
		[DefaultValue("RaldaRix 2022 - www.nsoftware.com")]
		[Description("Information about the component. Click to visit the product web page.")]
		[ParenthesizePropertyName(true)]
		#if !NETSTANDARD1_5 
		[Editor("nsoftware.RaldaRix.AboutSshplexTypeEditor, nsoftware.RaldaRix.Design, Version=22.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		#endif
		public string About {
			get { return "RaldaRix 2022 [Build 8669]"; }
			set {  }
		}
		
		[DefaultValue("")]
		[Category("SSHPlex")]
		[Browsable(false)]
		[Description("Runtime license key (derived automatically from the development license).")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public string RuntimeLicense {
			get {
				if (rtk != null && !"".Equals(rtk)) {
					return rtk;
				}
				try {
				int i = 0;
				rtk = LicenseChecker.g(20, typeof(Sshplex), ref i);
				} catch (Exception) { }
				if (rtk == null) {
					return "";
				}
				return rtk;
			}
			set { if (value != null && value.Length > 0) {
				rtk = value; } if (value == "-") rtk = null;
			}
		}
		
		private void RTKCheck() {
			if (!rtk_pass) {
				SshClient.LicenseChecker.a(20, typeof(Sshplex), rtk);
				rtk_pass = true;
			}
		}
		
		private System.ComponentModel.License lob = null;

		private void MyDispose() {
			if (lob != null) {
				lob.Dispose();
				lob = null;
			}
			
			if (obj != null) obj.Dispose();
		}
		
		protected override void Dispose(bool disposing) {
			try { MyDispose(); }
			finally { base.Dispose(disposing); }
		}

		public delegate void OnAppendCompleteHandler(object sender, SshplexAppendCompleteEventArgs e);
		/// <summary>Fired when an Append operation completes.</summary>
		[Description("Fired when an Append operation completes.")]
		public event OnAppendCompleteHandler OnAppendComplete;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireAppendComplete(string operationId, int errorCode, string errorDescription, string localFile, string remoteFile, string remotePath) {
			if (OnAppendComplete != null) {
				SshplexAppendCompleteEventArgs e = new SshplexAppendCompleteEventArgs();
				e.Charset = ((SshClient.IEngineBase) obj).H();
				e._OperationId = operationId;
				e._ErrorCode = errorCode;
				e._ErrorDescription = errorDescription;
				e._LocalFile = localFile;
				e._RemoteFile = remoteFile;
				e._RemotePath = remotePath;

				try {
					if (invoker != null && invoker != SynchronizationContext.Current) {
						InvokeEvent(OnAppendComplete, e);
					} else OnAppendComplete(this, e);
				} catch (Exception err) {
					EngineException ce = new EngineException(err, -1, "An unhandled error occurred in the AppendComplete event handler: " + err.Message);
					ReportEventError(ce);
					((SshClient.IEngineBase) obj).V(ce);
				}
				
			}
		}
		
		public delegate void OnConnectedHandler(object sender, SshplexConnectedEventArgs e);
		/// <summary>This event is fired immediately after a connection completes (or fails).</summary>
		[Description("This event is fired immediately after a connection completes (or fails).")]
		public event OnConnectedHandler OnConnected;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireConnected(int statusCode, string description) {
			if (OnConnected != null) {
				SshplexConnectedEventArgs e = new SshplexConnectedEventArgs();
				e.Charset = ((SshClient.IEngineBase) obj).H();
				e._StatusCode = statusCode;
				e._Description = description;

				try {
					if (invoker != null && invoker != SynchronizationContext.Current) {
						InvokeEvent(OnConnected, e);
					} else OnConnected(this, e);
				} catch (Exception err) {
					EngineException ce = new EngineException(err, -1, "An unhandled error occurred in the Connected event handler: " + err.Message);
					ReportEventError(ce);
					((SshClient.IEngineBase) obj).V(ce);
				}
				
			}
		}
		
		public delegate void OnConnectionStatusHandler(object sender, SshplexConnectionStatusEventArgs e);
		/// <summary>This event is fired to indicate changes in the connection state.</summary>
		[Description("This event is fired to indicate changes in the connection state.")]
		public event OnConnectionStatusHandler OnConnectionStatus;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireConnectionStatus(string connectionEvent, int statusCode, string description) {
			if (OnConnectionStatus != null) {
				SshplexConnectionStatusEventArgs e = new SshplexConnectionStatusEventArgs();
				e.Charset = ((SshClient.IEngineBase) obj).H();
				e._ConnectionEvent = connectionEvent;
				e._StatusCode = statusCode;
				e._Description = description;

				try {
					if (invoker != null && invoker != SynchronizationContext.Current) {
						InvokeEvent(OnConnectionStatus, e);
					} else OnConnectionStatus(this, e);
				} catch (Exception err) {
					EngineException ce = new EngineException(err, -1, "An unhandled error occurred in the ConnectionStatus event handler: " + err.Message);
					ReportEventError(ce);
					((SshClient.IEngineBase) obj).V(ce);
				}
				
			}
		}
		
		public delegate void OnCreateFileCompleteHandler(object sender, SshplexCreateFileCompleteEventArgs e);
		/// <summary>Fired when a CreateFile operation completes (or fails).</summary>
		[Description("Fired when a CreateFile operation completes (or fails).")]
		public event OnCreateFileCompleteHandler OnCreateFileComplete;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireCreateFileComplete(string operationId, int errorCode, string errorDescription, string remoteFile, string remotePath) {
			if (OnCreateFileComplete != null) {
				SshplexCreateFileCompleteEventArgs e = new SshplexCreateFileCompleteEventArgs();
				e.Charset = ((SshClient.IEngineBase) obj).H();
				e._OperationId = operationId;
				e._ErrorCode = errorCode;
				e._ErrorDescription = errorDescription;
				e._RemoteFile = remoteFile;
				e._RemotePath = remotePath;

				try {
					if (invoker != null && invoker != SynchronizationContext.Current) {
						InvokeEvent(OnCreateFileComplete, e);
					} else OnCreateFileComplete(this, e);
				} catch (Exception err) {
					EngineException ce = new EngineException(err, -1, "An unhandled error occurred in the CreateFileComplete event handler: " + err.Message);
					ReportEventError(ce);
					((SshClient.IEngineBase) obj).V(ce);
				}
				
			}
		}
		
		public delegate void OnDeleteFileCompleteHandler(object sender, SshplexDeleteFileCompleteEventArgs e);
		/// <summary>Fired when a DeleteFile operation completes (or fails).</summary>
		[Description("Fired when a DeleteFile operation completes (or fails).")]
		public event OnDeleteFileCompleteHandler OnDeleteFileComplete;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireDeleteFileComplete(string operationId, int errorCode, string errorDescription, string remoteFile, string remotePath) {
			if (OnDeleteFileComplete != null) {
				SshplexDeleteFileCompleteEventArgs e = new SshplexDeleteFileCompleteEventArgs();
				e.Charset = ((SshClient.IEngineBase) obj).H();
				e._OperationId = operationId;
				e._ErrorCode = errorCode;
				e._ErrorDescription = errorDescription;
				e._RemoteFile = remoteFile;
				e._RemotePath = remotePath;

				try {
					if (invoker != null && invoker != SynchronizationContext.Current) {
						InvokeEvent(OnDeleteFileComplete, e);
					} else OnDeleteFileComplete(this, e);
				} catch (Exception err) {
					EngineException ce = new EngineException(err, -1, "An unhandled error occurred in the DeleteFileComplete event handler: " + err.Message);
					ReportEventError(ce);
					((SshClient.IEngineBase) obj).V(ce);
				}
				
			}
		}
		
		public delegate void OnDirListHandler(object sender, SshplexDirListEventArgs e);
		/// <summary>Fired when a directory entry is received.</summary>
		[Description("Fired when a directory entry is received.")]
		public event OnDirListHandler OnDirList;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireDirList(string operationId, string dirEntry, string fileName, bool isDir, long fileSize, string fileTime, bool isSymlink) {
			if (OnDirList != null) {
				SshplexDirListEventArgs e = new SshplexDirListEventArgs();
				e.Charset = ((SshClient.IEngineBase) obj).H();
				e._OperationId = operationId;
				e._DirEntry = dirEntry;
				e._FileName = fileName;
				e._IsDir = isDir;
				e._FileSize = fileSize;
				e._FileTime = fileTime;
				e._IsSymlink = isSymlink;

				try {
					if (invoker != null && invoker != SynchronizationContext.Current) {
						InvokeEvent(OnDirList, e);
					} else OnDirList(this, e);
				} catch (Exception err) {
					EngineException ce = new EngineException(err, -1, "An unhandled error occurred in the DirList event handler: " + err.Message);
					ReportEventError(ce);
					((SshClient.IEngineBase) obj).V(ce);
				}
				
			}
		}
		
		public delegate void OnDisconnectedHandler(object sender, SshplexDisconnectedEventArgs e);
		/// <summary>This event is fired when a connection is closed.</summary>
		[Description("This event is fired when a connection is closed.")]
		public event OnDisconnectedHandler OnDisconnected;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireDisconnected(int statusCode, string description) {
			if (OnDisconnected != null) {
				SshplexDisconnectedEventArgs e = new SshplexDisconnectedEventArgs();
				e.Charset = ((SshClient.IEngineBase) obj).H();
				e._StatusCode = statusCode;
				e._Description = description;

				try {
					if (invoker != null && invoker != SynchronizationContext.Current) {
						InvokeEvent(OnDisconnected, e);
					} else OnDisconnected(this, e);
				} catch (Exception err) {
					EngineException ce = new EngineException(err, -1, "An unhandled error occurred in the Disconnected event handler: " + err.Message);
					ReportEventError(ce);
					((SshClient.IEngineBase) obj).V(ce);
				}
				
			}
		}
		
		public delegate void OnDownloadCompleteHandler(object sender, SshplexDownloadCompleteEventArgs e);
		/// <summary>Fired when a Download operation completes (or fails).</summary>
		[Description("Fired when a Download operation completes (or fails).")]
		public event OnDownloadCompleteHandler OnDownloadComplete;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireDownloadComplete(string operationId, int errorCode, string errorDescription, string localFile, string remoteFile, string remotePath) {
			if (OnDownloadComplete != null) {
				SshplexDownloadCompleteEventArgs e = new SshplexDownloadCompleteEventArgs();
				e.Charset = ((SshClient.IEngineBase) obj).H();
				e._OperationId = operationId;
				e._ErrorCode = errorCode;
				e._ErrorDescription = errorDescription;
				e._LocalFile = localFile;
				e._RemoteFile = remoteFile;
				e._RemotePath = remotePath;

				try {
					if (invoker != null && invoker != SynchronizationContext.Current) {
						InvokeEvent(OnDownloadComplete, e);
					} else OnDownloadComplete(this, e);
				} catch (Exception err) {
					EngineException ce = new EngineException(err, -1, "An unhandled error occurred in the DownloadComplete event handler: " + err.Message);
					ReportEventError(ce);
					((SshClient.IEngineBase) obj).V(ce);
				}
				
			}
		}
		
		public delegate void OnEndTransferHandler(object sender, SshplexEndTransferEventArgs e);
		/// <summary>Fired when a file completes downloading/uploading.</summary>
		[Description("Fired when a file completes downloading/uploading.")]
		public event OnEndTransferHandler OnEndTransfer;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireEndTransfer(string operationId, int direction, string localFile, string remoteFile, string remotePath) {
			if (OnEndTransfer != null) {
				SshplexEndTransferEventArgs e = new SshplexEndTransferEventArgs();
				e.Charset = ((SshClient.IEngineBase) obj).H();
				e._OperationId = operationId;
				e._Direction = direction;
				e._LocalFile = localFile;
				e._RemoteFile = remoteFile;
				e._RemotePath = remotePath;

				try {
					if (invoker != null && invoker != SynchronizationContext.Current) {
						InvokeEvent(OnEndTransfer, e);
					} else OnEndTransfer(this, e);
				} catch (Exception err) {
					EngineException ce = new EngineException(err, -1, "An unhandled error occurred in the EndTransfer event handler: " + err.Message);
					ReportEventError(ce);
					((SshClient.IEngineBase) obj).V(ce);
				}
				
			}
		}
		
		public delegate void OnErrorHandler(object sender, SshplexErrorEventArgs e);
		/// <summary>Information about errors during data delivery.</summary>
		[Description("Information about errors during data delivery.")]
		public event OnErrorHandler OnError;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireError(string operationId, int errorCode, string description, string localFile, string remoteFile) {
			if (OnError != null) {
				SshplexErrorEventArgs e = new SshplexErrorEventArgs();
				e.Charset = ((SshClient.IEngineBase) obj).H();
				e._operationId = operationId;
				e._ErrorCode = errorCode;
				e._Description = description;
				e._LocalFile = localFile;
				e._RemoteFile = remoteFile;

				try {
					if (invoker != null && invoker != SynchronizationContext.Current) {
						InvokeEvent(OnError, e);
					} else OnError(this, e);
				} catch (Exception err) {
					EngineException ce = new EngineException(err, -1, "An unhandled error occurred in the Error event handler: " + err.Message);
					((SshClient.IEngineBase) obj).V(ce);
				}
				
			}
		}
		public delegate void OnExecuteCompleteHandler(object sender, SshplexExecuteCompleteEventArgs e);
		/// <summary>Fired when an Execute operation completes (or fails).</summary>
		[Description("Fired when an Execute operation completes (or fails).")]
		public event OnExecuteCompleteHandler OnExecuteComplete;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireExecuteComplete(string operationId, int errorCode, string errorDescription, int exitStatus) {
			if (OnExecuteComplete != null) {
				SshplexExecuteCompleteEventArgs e = new SshplexExecuteCompleteEventArgs();
				e.Charset = ((SshClient.IEngineBase) obj).H();
				e._OperationId = operationId;
				e._ErrorCode = errorCode;
				e._ErrorDescription = errorDescription;
				e._ExitStatus = exitStatus;

				try {
					if (invoker != null && invoker != SynchronizationContext.Current) {
						InvokeEvent(OnExecuteComplete, e);
					} else OnExecuteComplete(this, e);
				} catch (Exception err) {
					EngineException ce = new EngineException(err, -1, "An unhandled error occurred in the ExecuteComplete event handler: " + err.Message);
					ReportEventError(ce);
					((SshClient.IEngineBase) obj).V(ce);
				}
				
			}
		}
		
		public delegate void OnListDirectoryCompleteHandler(object sender, SshplexListDirectoryCompleteEventArgs e);
		/// <summary>Fired when a ListDirectory operation completes (or fails).</summary>
		[Description("Fired when a ListDirectory operation completes (or fails).")]
		public event OnListDirectoryCompleteHandler OnListDirectoryComplete;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireListDirectoryComplete(string operationId, int errorCode, string errorDescription, string remotePath) {
			if (OnListDirectoryComplete != null) {
				SshplexListDirectoryCompleteEventArgs e = new SshplexListDirectoryCompleteEventArgs();
				e.Charset = ((SshClient.IEngineBase) obj).H();
				e._OperationId = operationId;
				e._ErrorCode = errorCode;
				e._ErrorDescription = errorDescription;
				e._RemotePath = remotePath;

				try {
					if (invoker != null && invoker != SynchronizationContext.Current) {
						InvokeEvent(OnListDirectoryComplete, e);
					} else OnListDirectoryComplete(this, e);
				} catch (Exception err) {
					EngineException ce = new EngineException(err, -1, "An unhandled error occurred in the ListDirectoryComplete event handler: " + err.Message);
					ReportEventError(ce);
					((SshClient.IEngineBase) obj).V(ce);
				}
				
			}
		}
		
		public delegate void OnLogHandler(object sender, SshplexLogEventArgs e);
		/// <summary>Fires once for each log message.</summary>
		[Description("Fires once for each log message.")]
		public event OnLogHandler OnLog;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireLog(int logLevel, string message, string logType) {
			if (OnLog != null) {
				SshplexLogEventArgs e = new SshplexLogEventArgs();
				e.Charset = ((SshClient.IEngineBase) obj).H();
				e._LogLevel = logLevel;
				e._Message = message;
				e._LogType = logType;

				try {
					if (invoker != null && invoker != SynchronizationContext.Current) {
						InvokeEvent(OnLog, e);
					} else OnLog(this, e);
				} catch (Exception err) {
					EngineException ce = new EngineException(err, -1, "An unhandled error occurred in the Log event handler: " + err.Message);
					ReportEventError(ce);
					((SshClient.IEngineBase) obj).V(ce);
				}
				
			}
		}
		
		public delegate void OnMakeDirectoryCompleteHandler(object sender, SshplexMakeDirectoryCompleteEventArgs e);
		/// <summary>Fired when a MakeDirectory operation completes (or fails).</summary>
		[Description("Fired when a MakeDirectory operation completes (or fails).")]
		public event OnMakeDirectoryCompleteHandler OnMakeDirectoryComplete;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireMakeDirectoryComplete(string operationId, int errorCode, string errorDescription, string remotePath) {
			if (OnMakeDirectoryComplete != null) {
				SshplexMakeDirectoryCompleteEventArgs e = new SshplexMakeDirectoryCompleteEventArgs();
				e.Charset = ((SshClient.IEngineBase) obj).H();
				e._OperationId = operationId;
				e._ErrorCode = errorCode;
				e._ErrorDescription = errorDescription;
				e._RemotePath = remotePath;

				try {
					if (invoker != null && invoker != SynchronizationContext.Current) {
						InvokeEvent(OnMakeDirectoryComplete, e);
					} else OnMakeDirectoryComplete(this, e);
				} catch (Exception err) {
					EngineException ce = new EngineException(err, -1, "An unhandled error occurred in the MakeDirectoryComplete event handler: " + err.Message);
					ReportEventError(ce);
					((SshClient.IEngineBase) obj).V(ce);
				}
				
			}
		}
		
		public delegate void OnRemoveDirectoryCompleteHandler(object sender, SshplexRemoveDirectoryCompleteEventArgs e);
		/// <summary>Fired when a RemoveDirectory operation completes (or fails).</summary>
		[Description("Fired when a RemoveDirectory operation completes (or fails).")]
		public event OnRemoveDirectoryCompleteHandler OnRemoveDirectoryComplete;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireRemoveDirectoryComplete(string operationId, int errorCode, string errorDescription, string directoryName, string remotePath) {
			if (OnRemoveDirectoryComplete != null) {
				SshplexRemoveDirectoryCompleteEventArgs e = new SshplexRemoveDirectoryCompleteEventArgs();
				e.Charset = ((SshClient.IEngineBase) obj).H();
				e._OperationId = operationId;
				e._ErrorCode = errorCode;
				e._ErrorDescription = errorDescription;
				e._DirectoryName = directoryName;
				e._RemotePath = remotePath;

				try {
					if (invoker != null && invoker != SynchronizationContext.Current) {
						InvokeEvent(OnRemoveDirectoryComplete, e);
					} else OnRemoveDirectoryComplete(this, e);
				} catch (Exception err) {
					EngineException ce = new EngineException(err, -1, "An unhandled error occurred in the RemoveDirectoryComplete event handler: " + err.Message);
					ReportEventError(ce);
					((SshClient.IEngineBase) obj).V(ce);
				}
				
			}
		}
		
		public delegate void OnRenameFileCompleteHandler(object sender, SshplexRenameFileCompleteEventArgs e);
		/// <summary>Fired when a RenameFile operation completes (or fails).</summary>
		[Description("Fired when a RenameFile operation completes (or fails).")]
		public event OnRenameFileCompleteHandler OnRenameFileComplete;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireRenameFileComplete(string operationId, int errorCode, string errorDescription, string remoteFile, string remotePath, string newFileName) {
			if (OnRenameFileComplete != null) {
				SshplexRenameFileCompleteEventArgs e = new SshplexRenameFileCompleteEventArgs();
				e.Charset = ((SshClient.IEngineBase) obj).H();
				e._OperationId = operationId;
				e._ErrorCode = errorCode;
				e._ErrorDescription = errorDescription;
				e._RemoteFile = remoteFile;
				e._RemotePath = remotePath;
				e._NewFileName = newFileName;

				try {
					if (invoker != null && invoker != SynchronizationContext.Current) {
						InvokeEvent(OnRenameFileComplete, e);
					} else OnRenameFileComplete(this, e);
				} catch (Exception err) {
					EngineException ce = new EngineException(err, -1, "An unhandled error occurred in the RenameFileComplete event handler: " + err.Message);
					ReportEventError(ce);
					((SshClient.IEngineBase) obj).V(ce);
				}
				
			}
		}
		
		public delegate void OnSSHCustomAuthHandler(object sender, SshplexSSHCustomAuthEventArgs e);
		/// <summary>Fired when the component is doing custom authentication.</summary>
		[Description("Fired when the component is doing custom authentication.")]
		public event OnSSHCustomAuthHandler OnSSHCustomAuth;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHCustomAuth(string[] packet) {
			if (OnSSHCustomAuth != null) {
				SshplexSSHCustomAuthEventArgs e = new SshplexSSHCustomAuthEventArgs();
				e.Charset = ((SshClient.IEngineBase) obj).H();
				e._Packet = packet[0];

				try {
					if (invoker != null && invoker != SynchronizationContext.Current) {
						InvokeEvent(OnSSHCustomAuth, e);
					} else OnSSHCustomAuth(this, e);
				} catch (Exception err) {
					EngineException ce = new EngineException(err, -1, "An unhandled error occurred in the SSHCustomAuth event handler: " + err.Message);
					ReportEventError(ce);
					((SshClient.IEngineBase) obj).V(ce);
				}
				packet[0] = e._Packet;
			}
		}
		
		public delegate void OnSSHKeyboardInteractiveHandler(object sender, SshplexSSHKeyboardInteractiveEventArgs e);
		/// <summary>Fired when the component receives a request for user input from the server.</summary>
		[Description("Fired when the component receives a request for user input from the server.")]
		public event OnSSHKeyboardInteractiveHandler OnSSHKeyboardInteractive;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echoResponse) {
			if (OnSSHKeyboardInteractive != null) {
				SshplexSSHKeyboardInteractiveEventArgs e = new SshplexSSHKeyboardInteractiveEventArgs();
				e.Charset = ((SshClient.IEngineBase) obj).H();
				e._Name = name;
				e._Instructions = instructions;
				e._Prompt = prompt;
				e._Response = response[0];
				e._EchoResponse = echoResponse;

				try {
					if (invoker != null && invoker != SynchronizationContext.Current) {
						InvokeEvent(OnSSHKeyboardInteractive, e);
					} else OnSSHKeyboardInteractive(this, e);
				} catch (Exception err) {
					EngineException ce = new EngineException(err, -1, "An unhandled error occurred in the SSHKeyboardInteractive event handler: " + err.Message);
					ReportEventError(ce);
					((SshClient.IEngineBase) obj).V(ce);
				}
				response[0] = e._Response;
			}
		}
		
		public delegate void OnSSHServerAuthenticationHandler(object sender, SshplexSSHServerAuthenticationEventArgs e);
		/// <summary>Fired after the server presents its public key to the client.</summary>	
		[Description("Fired after the server presents its public key to the client.")]
		public event OnSSHServerAuthenticationHandler OnSSHServerAuthentication;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHServerAuthentication(byte[] hostKey, string fingerprint, string keyAlgorithm, string certSubject, string certIssuer, string status, bool[] accept) {
			if (OnSSHServerAuthentication != null) {
				SshplexSSHServerAuthenticationEventArgs e = new SshplexSSHServerAuthenticationEventArgs();
				e.Charset = ((SshClient.IEngineBase) obj).H();
				e._HostKeyB = hostKey;
				e._Fingerprint = fingerprint;
				e._KeyAlgorithm = keyAlgorithm;
				e._CertSubject = certSubject;
				e._CertIssuer = certIssuer;
				e._Status = status;
				e._Accept = accept[0];

				try {
					if (invoker != null && invoker != SynchronizationContext.Current) {
						InvokeEvent(OnSSHServerAuthentication, e);
					} else OnSSHServerAuthentication(this, e);
				} catch (Exception err) {
					EngineException ce = new EngineException(err, -1, "An unhandled error occurred in the SSHServerAuthentication event handler: " + err.Message);
					ReportEventError(ce);
					((SshClient.IEngineBase) obj).V(ce);
				}
				accept[0] = e._Accept;
			}
		}
		
		public delegate void OnSSHStatusHandler(object sender, SshplexSSHStatusEventArgs e);
		/// <summary>Shows the progress of the secure connection.</summary>	
		[Description("Shows the progress of the secure connection.")]
		public event OnSSHStatusHandler OnSSHStatus;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHStatus(string message) {
			if (OnSSHStatus != null) {
				SshplexSSHStatusEventArgs e = new SshplexSSHStatusEventArgs();
				e.Charset = ((SshClient.IEngineBase) obj).H();
				e._Message = message;

				try {
					if (invoker != null && invoker != SynchronizationContext.Current) {
						InvokeEvent(OnSSHStatus, e);
					} else OnSSHStatus(this, e);
				} catch (Exception err) {
					EngineException ce = new EngineException(err, -1, "An unhandled error occurred in the SSHStatus event handler: " + err.Message);
					ReportEventError(ce);
					((SshClient.IEngineBase) obj).V(ce);
				}
				
			}
		}
		
		public delegate void OnStartTransferHandler(object sender, SshplexStartTransferEventArgs e);
		/// <summary>Fired when a file starts downloading/uploading.</summary>
		[Description("Fired when a file starts downloading/uploading.")]
		public event OnStartTransferHandler OnStartTransfer;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireStartTransfer(string operationId, int direction, string localFile, string remoteFile, string remotePath, string[] filePermissions) {
			if (OnStartTransfer != null) {
				SshplexStartTransferEventArgs e = new SshplexStartTransferEventArgs();
				e.Charset = ((SshClient.IEngineBase) obj).H();
				e._OperationId = operationId;
				e._Direction = direction;
				e._LocalFile = localFile;
				e._RemoteFile = remoteFile;
				e._RemotePath = remotePath;
				e._FilePermissions = filePermissions[0];

				try {
					if (invoker != null && invoker != SynchronizationContext.Current) {
						InvokeEvent(OnStartTransfer, e);
					} else OnStartTransfer(this, e);
				} catch (Exception err) {
					EngineException ce = new EngineException(err, -1, "An unhandled error occurred in the StartTransfer event handler: " + err.Message);
					ReportEventError(ce);
					((SshClient.IEngineBase) obj).V(ce);
				}
				filePermissions[0] = e._FilePermissions;
			}
		}
		
		public delegate void OnStderrHandler(object sender, SshplexStderrEventArgs e);
		/// <summary>Fired when data (complete lines) come in through stderr.</summary>
		[Description("Fired when data (complete lines) come in through stderr.")]
		public event OnStderrHandler OnStderr;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireStderr(string operationId, byte[] text) {
			if (OnStderr != null) {
				SshplexStderrEventArgs e = new SshplexStderrEventArgs();
				e.Charset = ((SshClient.IEngineBase) obj).H();
				e._OperationId = operationId;
				e._TextB = text;

				try {
					if (invoker != null && invoker != SynchronizationContext.Current) {
						InvokeEvent(OnStderr, e);
					} else OnStderr(this, e);
				} catch (Exception err) {
					EngineException ce = new EngineException(err, -1, "An unhandled error occurred in the Stderr event handler: " + err.Message);
					ReportEventError(ce);
					((SshClient.IEngineBase) obj).V(ce);
				}
				
			}
		}
		
		public delegate void OnStdoutHandler(object sender, SshplexStdoutEventArgs e);
		/// <summary>Fired when data (complete lines) come in through stdout.</summary>
		[Description("Fired when data (complete lines) come in through stdout.")]
		public event OnStdoutHandler OnStdout;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireStdout(string operationId, byte[] text) {
			if (OnStdout != null) {
				SshplexStdoutEventArgs e = new SshplexStdoutEventArgs();
				e.Charset = ((SshClient.IEngineBase) obj).H();
				e._OperationId = operationId;
				e._TextB = text;

				try {
					if (invoker != null && invoker != SynchronizationContext.Current) {
						InvokeEvent(OnStdout, e);
					} else OnStdout(this, e);
				} catch (Exception err) {
					EngineException ce = new EngineException(err, -1, "An unhandled error occurred in the Stdout event handler: " + err.Message);
					ReportEventError(ce);
					((SshClient.IEngineBase) obj).V(ce);
				}
				
			}
		}
		
		public delegate void OnTransferHandler(object sender, SshplexTransferEventArgs e);
		/// <summary>Fired during file download/upload.</summary>
		[Description("Fired during file download/upload.")]
		public event OnTransferHandler OnTransfer;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireTransfer(string operationId, int direction, string localFile, string remoteFile, string remotePath, long bytesTransferred, int percentDone, byte[] text, bool[] cancel) {
			if (OnTransfer != null) {
				SshplexTransferEventArgs e = new SshplexTransferEventArgs();
				e.Charset = ((SshClient.IEngineBase) obj).H();
				e._OperationId = operationId;
				e._Direction = direction;
				e._LocalFile = localFile;
				e._RemoteFile = remoteFile;
				e._RemotePath = remotePath;
				e._BytesTransferred = bytesTransferred;
				e._PercentDone = percentDone;
				e._TextB = text;
				e._Cancel = cancel[0];

				try {
					if (invoker != null && invoker != SynchronizationContext.Current) {
						InvokeEvent(OnTransfer, e);
					} else OnTransfer(this, e);
				} catch (Exception err) {
					EngineException ce = new EngineException(err, -1, "An unhandled error occurred in the Transfer event handler: " + err.Message);
					ReportEventError(ce);
					((SshClient.IEngineBase) obj).V(ce);
				}
				cancel[0] = e._Cancel;
			}
		}
		
		public delegate void OnUpdateFileAttributesCompleteHandler(object sender, SshplexUpdateFileAttributesCompleteEventArgs e);
		/// <summary>Fired when a UpdateFileAttributes operation completes (or fails).</summary>
		[Description("Fired when a UpdateFileAttributes operation completes (or fails).")]
		public event OnUpdateFileAttributesCompleteHandler OnUpdateFileAttributesComplete;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireUpdateFileAttributesComplete(string operationId, int errorCode, string errorDescription, string remoteFile, string remotePath) {
			if (OnUpdateFileAttributesComplete != null) {
				SshplexUpdateFileAttributesCompleteEventArgs e = new SshplexUpdateFileAttributesCompleteEventArgs();
				e.Charset = ((SshClient.IEngineBase) obj).H();
				e._OperationId = operationId;
				e._ErrorCode = errorCode;
				e._ErrorDescription = errorDescription;
				e._RemoteFile = remoteFile;
				e._RemotePath = remotePath;

				try {
					if (invoker != null && invoker != SynchronizationContext.Current) {
						InvokeEvent(OnUpdateFileAttributesComplete, e);
					} else OnUpdateFileAttributesComplete(this, e);
				} catch (Exception err) {
					EngineException ce = new EngineException(err, -1, "An unhandled error occurred in the UpdateFileAttributesComplete event handler: " + err.Message);
					ReportEventError(ce);
					((SshClient.IEngineBase) obj).V(ce);
				}
				
			}
		}
		
		public delegate void OnUploadCompleteHandler(object sender, SshplexUploadCompleteEventArgs e);
		/// <summary>Fired when an Upload operation completes (or fails).</summary>
		[Description("Fired when an Upload operation completes (or fails).")]
		public event OnUploadCompleteHandler OnUploadComplete;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireUploadComplete(string operationId, int errorCode, string errorDescription, string localFile, string remoteFile, string remotePath) {
			if (OnUploadComplete != null) {
				SshplexUploadCompleteEventArgs e = new SshplexUploadCompleteEventArgs();
				e.Charset = ((SshClient.IEngineBase) obj).H();
				e._OperationId = operationId;
				e._ErrorCode = errorCode;
				e._ErrorDescription = errorDescription;
				e._LocalFile = localFile;
				e._RemoteFile = remoteFile;
				e._RemotePath = remotePath;

				try {
					if (invoker != null && invoker != SynchronizationContext.Current) {
						InvokeEvent(OnUploadComplete, e);
					} else OnUploadComplete(this, e);
				} catch (Exception err) {
					EngineException ce = new EngineException(err, -1, "An unhandled error occurred in the UploadComplete event handler: " + err.Message);
					ReportEventError(ce);
					((SshClient.IEngineBase) obj).V(ce);
				}
				
			}
		}
		
		private void ReportEventError(EngineException ce) {
			if (OnError != null) {
				SshplexErrorEventArgs e = new SshplexErrorEventArgs();
				e._ErrorCode = ce.i();
				e._Description = ce.c();
				OnError(this, e);
			}
		}

		private SynchronizationContext invoker = null;
		/// <summary>If set to a valid Control, all event calls are synchronized through it.</summary>
		[DefaultValue(null)]
		[Description("If set to a valid Control, all event calls are synchronized through it.")]
		[Browsable(true)]
		public SynchronizationContext InvokeThrough {
			get { return invoker; }
			set {
			   invoker = value; 
			}
		}
		
		void InvokeEvent(Delegate onEventDelegate, object onEventArgs) {
			lock (syncObj) {
				bool finished = false;
				Exception error = null;
				invoker.Post(new SendOrPostCallback(delegate {
					try {
						onEventDelegate.DynamicInvoke(this, onEventArgs);
					} catch (Exception ex) {
						// Thrown again on the waiting thread, so the Fire method's catch reports it.
						error = ex.InnerException ?? ex;
					} finally {
						finished = true;
					}
				}), null);

				while (!finished) {
					BufferPool.i(syncObj, 10);
				}
				if (error != null) throw error;
			}
		}

		[Description("Gets or sets an object that can be used to synchronize access to this component.")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public object SyncRoot { 
			get { return ((SshClient.IEngineBase) obj).i(); }
			set { obj.Xs(value); }
		}
		
		/// <summary>Specifies the Channel Type to be used by the component.</summary>
		[Description("Specifies the Channel Type to be used by the component.")]
		[Category("SSHPlex")]
		[DefaultValue(SshplexChannelTypes.cstSShell)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public SshplexChannelTypes ChannelType {
			get {
				try {
					return (SshplexChannelTypes) obj.g();
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
			set {
				try {
					obj.W((int) value);
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
		}

		/// <summary>The command to be sent to the remote host.</summary>
		[Description("The command to be sent to the remote host.")]
		[Category("SSHPlex")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[System.Obsolete("Please use the SendCommand method instead.")]
		public string Command {
			get {
				try {
					return obj.a();
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
			set {
				try {
					obj.d(value);
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
		}

		/// <summary>This shows whether the component is connected.</summary>
		[Description("This shows whether the component is connected.")]
		[Category("SSHPlex")]
		[DefaultValue(false)]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool Connected {
			get {
				try {
					return obj.uY();
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
			set {
				try {
					obj.uf(value);
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
		}

		/// <summary>Collection of entries resulting in the last directory listing.</summary>
		[Description("Collection of entries resulting in the last directory listing.")]
		[Category("SSHPlex")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public DirEntryList DirList {
			get {
				try {
					return new DirEntryList(obj.sl(), true);
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
		}

		/// <summary>The attributes of the RemoteFile .</summary>
		[Description("The attributes of the RemoteFile .")]
		[Category("SSHPlex")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public SFTPFileAttributes FileAttributes {
			get {
				try {
					SshClient.RemoteFileInfo __v = obj.sU();
					return (__v != null) ? new SFTPFileAttributes(__v) : null;
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
			set {
				try {
					obj.k(value != null ? value.Unwrap() : null);
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
		}
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeFileAttributes() {
			return FileAttributes != null;
		}

		/// <summary>Returns true if the file specified by RemoteFile exists on the remote server.</summary>
		[Description("Returns true if the file specified by RemoteFile exists on the remote server.")]
		[Category("SSHPlex")]
		[ReadOnly(true)]
		[DefaultValue(false)]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[System.Obsolete("Please use the CheckFileExists method instead.")]
		public bool FileExists {
			get {
				try {
					return obj.sg();
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
		}

		/// <summary>The file permissions for the RemoteFile .</summary>
		[Description("The file permissions for the RemoteFile .")]
		[Category("SSHPlex")]
		[DefaultValue("0600")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string FilePermissions {
			get {
				try {
					return obj.x();
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
			set {
				try {
					obj.c(value);
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
		}

		/// <summary>A set of properties related to firewall access.</summary>
		[Description("A set of properties related to firewall access.")]
		[Category("SSHPlex")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public Firewall Firewall {
			get {
				try {
					SshClient.FirewallHandle __v = obj.uX();
					return (__v != null) ? new Firewall(__v) : null;
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
			set {
				try {
					obj.uw(value != null ? value.Unwrap() : null);
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
		}
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeFirewall() {
			return this.Firewall != null;
		}

		/// <summary>The path to a local file for upload/download.</summary>
		[Description("The path to a local file for upload/download.")]
		[Category("SSHPlex")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string LocalFile {
			get {
				try {
					return obj.y();
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
			set {
				try {
					obj.y(value);
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
		}

		/// <summary>The name of the local host or user-assigned IP interface through which connections are initiated or accepted.</summary>
		[Description("The name of the local host or user-assigned IP interface through which connections are initiated or accepted.")]
		[Category("SSHPlex")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string LocalHost {
			get {
				try {
					return obj.uu();
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
			set {
				try {
					obj.uN(value);
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
		}

		/// <summary>The TCP port in the local host where the component binds.</summary>
		[Description("The TCP port in the local host where the component binds.")]
		[Category("SSHPlex")]
		[DefaultValue(0)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public int LocalPort {
			get {
				try {
					return obj.uh();
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
			set {
				try {
					obj.uC(value);
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
		}

		/// <summary>This collection contains all running operations.</summary>
		[Description("This collection contains all running operations.")]
		[Category("SSHPlex")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public SSHPlexOperationMap Operations {
			get {
				try {
					return new SSHPlexOperationMap(obj.ss());
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
		}

		/// <summary>Whether or not the component should overwrite files during transfer.</summary>
		[Description("Whether or not the component should overwrite files during transfer.")]
		[Category("SSHPlex")]
		[DefaultValue(false)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public bool Overwrite {
			get {
				try {
					return obj.d();
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
			set {
				try {
					obj.x(value);
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
		}

		/// <summary>The name of the remote file for uploading, downloading, etc.</summary>
		[Description("The name of the remote file for uploading, downloading, etc.")]
		[Category("SSHPlex")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string RemoteFile {
			get {
				try {
					return obj.sh();
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
			set {
				try {
					obj.V(value);
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
		}

		/// <summary>The current path in the SSH server.</summary>
		[Description("The current path in the SSH server.")]
		[Category("SSHPlex")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[System.Obsolete("Please use the QueryRemotePath method or the ChangeRemotePath method instead.")]
		public string RemotePath {
			get {
				try {
					return obj.k();
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
			set {
				try {
					obj.S(value);
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
		}

		/// <summary>Instructs the component to accept the server host key that matches the supplied key.</summary>
		[Description("Instructs the component to accept the server host key that matches the supplied key.")]
		[Category("SSHPlex")]
		#if !NETSTANDARD1_5 
		[Editor("nsoftware.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=22.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		#endif
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public Certificate SSHAcceptServerHostKey {
			get {
				try {
					SshClient.CertificateData __v = obj.H();
					return (__v != null) ? new Certificate(__v) : null;
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
			set {
				try {
					obj.d(value != null ? value.Unwrap() : null);
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
		}
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeSSHAcceptServerHostKey() {
			return SSHAcceptServerHostKey != null;
		}

		/// <summary>The authentication method to be used the component when calling SSHLogon .</summary>
		[Description("The authentication method to be used the component when calling SSHLogon .")]
		[Category("SSHPlex")]
		[DefaultValue(SshplexSSHAuthModes.amPassword)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public SshplexSSHAuthModes SSHAuthMode {
			get {
				try {
					return (SshplexSSHAuthModes) ((SshClient.IAuthSettings) obj).d();
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
			set {
				try {
					obj.g((int) value);
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
		}

		/// <summary>A certificate to be used for authenticating the SSHUser .</summary>
		[Description("A certificate to be used for authenticating the SSHUser .")]
		[Category("SSHPlex")]
		#if !NETSTANDARD1_5 
		[Editor("nsoftware.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=22.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		#endif
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public Certificate SSHCert {
			get {
				try {
					SshClient.CertificateData __v = obj.cI();
					return (__v != null) ? new Certificate(__v) : null;
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
			set {
				try {
					obj.pW(value != null ? value.Unwrap() : null);
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
		}
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeSSHCert() {
			return SSHCert != null;
		}

		/// <summary>A comma-separated list containing all allowable compression algorithms.</summary>
		[Description("A comma-separated list containing all allowable compression algorithms.")]
		[Category("SSHPlex")]
		[DefaultValue("none,zlib")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SSHCompressionAlgorithms {
			get {
				try {
					return ((SshClient.IAlgorithmSettings) obj).o();
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
			set {
				try {
					((SshClient.IAlgorithmSettings) obj).V(value);
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
		}

		/// <summary>A comma-separated list containing all allowable encryption algorithms.</summary>
		[Description("A comma-separated list containing all allowable encryption algorithms.")]
		[Category("SSHPlex")]
		[DefaultValue("aes256-ctr,aes192-ctr,aes128-ctr,aes256-cbc,aes192-cbc,aes128-cbc,3des-ctr,3des-cbc,blowfish-cbc,arcfour256,arcfour128,arcfour,cast128-cbc,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SSHEncryptionAlgorithms {
			get {
				try {
					return ((SshClient.IAlgorithmSettings) obj).d();
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
			set {
				try {
					((SshClient.IAlgorithmSettings) obj).y(value);
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
		}

		/// <summary>The address of the SSH host.</summary>
		[Description("The address of the SSH host.")]
		[Category("SSHPlex")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SSHHost {
			get {
				try {
					return ((SshClient.IAlgorithmSettings) obj).H();
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
			set {
				try {
					((SshClient.IAlgorithmSettings) obj).r(value);
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
		}

		/// <summary>The password for SSH password-based authentication.</summary>
		[Description("The password for SSH password-based authentication.")]
		[Category("SSHPlex")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SSHPassword {
			get {
				try {
					return obj.b();
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
			set {
				try {
					((SshClient.IAuthSettings) obj).y(value);
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
		}

		/// <summary>The port on the SSH server where the SSH service is running; by default, 22.</summary>
		[Description("The port on the SSH server where the SSH service is running; by default, 22.")]
		[Category("SSHPlex")]
		[DefaultValue(22)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public int SSHPort {
			get {
				try {
					return obj.P();
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
			set {
				try {
					obj.d(value);
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
		}

		/// <summary>The username for SSH authentication.</summary>
		[Description("The username for SSH authentication.")]
		[Category("SSHPlex")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SSHUser {
			get {
				try {
					return ((SshClient.IAuthSettings) obj).a();
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
			set {
				try {
					obj.x(value);
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
		}

		/// <summary>The offset in bytes at which to begin the Upload or Download.</summary>
		[Description("The offset in bytes at which to begin the Upload or Download.")]
		[Category("SSHPlex")]
		[DefaultValue((long) 0)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public long StartByte {
			get {
				try {
					return obj.c();
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
			set {
				try {
					obj.n(value);
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
		}
		#region Stdin member.
		
		/// <summary>This property includes a string of data to be sent to the remote host while connected.</summary>
		[Description("This property includes a string of data to be sent to the remote host while connected.")]
		[Category("SSHPlex")]
		[DefaultValue(new byte[0])]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Obsolete("Please use the SendStdinBytes method or the SendStdinText method instead.")]
		public byte[] StdinB {
			get {
				try {
				    return new byte[0]; 
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
			set {
				try {
					obj.P((byte[]) (value != null ? (byte[])value.Clone() : null));
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
		}

		/// <summary>This property includes a string of data to be sent to the remote host while connected.</summary>
		[Description("This property includes a string of data to be sent to the remote host while connected.")]
		[Category("SSHPlex")]
		[DefaultValue("")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string Stdin {
			get {
				try {
					return ""; 
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
			set {
				try {
					obj.P(SshClient.StringEncoder.o(value, ((SshClient.IEngineBase) obj).H()));
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
		}

		/// <summary>This property includes a string of data to be sent to the remote host while connected.</summary>
		public void SetStdin(byte[] value, int offset, int length) {
			try {
				obj.P((byte[]) SshClient.ArrayHelper.q(value, offset, length));
			}
			catch(SshClient.EngineException __ex) {
				throw new RaldaRixSshplexException(__ex);
			}
		}

		#endregion Stdin member.
		
		/// <summary>A timeout for the component.</summary>
		[Description("A timeout for the component.")]
		[Category("SSHPlex")]
		[DefaultValue(60)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public int Timeout {
			get {
				try {
					return ((SshClient.ITimeoutSettings) obj).L();
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
			set {
				try {
					obj.uR(value);
				}
				catch(SshClient.EngineException __ex) {
					throw new RaldaRixSshplexException(__ex);
				}
			}
		}

		/// <summary>Append the LocalFile to the end of the RemoteFile .</summary>
		public string Append() {
			RTKCheck();
			try {
				return obj.sc();
			}
			catch(SshClient.EngineException __ex) {
				throw new RaldaRixSshplexException(__ex);
			}
		}
		/// <summary>Cancel the operation specified.</summary>
		public void CancelOperation(string operationId) {
			RTKCheck();
			try {
				obj.cg(operationId);
			}
			catch(SshClient.EngineException __ex) {
				throw new RaldaRixSshplexException(__ex);
			}
		}
		/// <summary>Change the remote directory to /path/name.</summary>
		public void ChangeRemotePath(string remotePath) {
			RTKCheck();
			try {
				obj.g(remotePath);
			}
			catch(SshClient.EngineException __ex) {
				throw new RaldaRixSshplexException(__ex);
			}
		}
		/// <summary>Returns true if the file specified by RemoteFile exists on the remote host.</summary>
		public bool CheckFileExists() {
			RTKCheck();
			try {
				return obj.sN();
			}
			catch(SshClient.EngineException __ex) {
				throw new RaldaRixSshplexException(__ex);
			}
		}
		/// <summary>This method is used to set and retrieve configuration settings for the component.</summary>
		public string Config(string configurationString) {
			if (configurationString == "NodeID") return SshClient.NodeIdentifier.V();
			if (configurationString == "BuildInfo") return "22.0.8669";
			if (configurationString == "MajorVersion") return "22";
			if (configurationString == "LicenseInfo") return SshClient.LicenseChecker.L(20, typeof(Sshplex), rtk, "");
			if (configurationString != null && configurationString.TrimStart(null).StartsWith("UseFIPSCompliantAPI", StringComparison.CurrentCultureIgnoreCase) && configurationString.IndexOf('=') > 0) SshClient.LicenseChecker.J(rtk); 
			RTKCheck();
			try {
				return obj.XO(configurationString);
			}
			catch(SshClient.EngineException __ex) {
				throw new RaldaRixSshplexException(__ex);
			}
		}
		/// <summary>Connects to the SSH host.</summary>
		public void Connect() {
			RTKCheck();
			try {
				obj.Ax();
			}
			catch(SshClient.EngineException __ex) {
				throw new RaldaRixSshplexException(__ex);
			}
		}
		/// <summary>Create FileName in the directory specified by RemotePath .</summary>
		public string CreateFile(string fileName) {
			RTKCheck();
			try {
				return obj.i(fileName);
			}
			catch(SshClient.EngineException __ex) {
				throw new RaldaRixSshplexException(__ex);
			}
		}
		/// <summary>Delete the remote file.</summary>
		public string DeleteFile(string fileName) {
			RTKCheck();
			try {
				return obj.r(fileName);
			}
			catch(SshClient.EngineException __ex) {
				throw new RaldaRixSshplexException(__ex);
			}
		}
		/// <summary>Disconnects from the SSH host.</summary>
		public void Disconnect() {
			RTKCheck();
			try {
				obj.AT();
			}
			catch(SshClient.EngineException __ex) {
				throw new RaldaRixSshplexException(__ex);
			}
		}
		/// <summary>Processes events from the internal message queue.</summary>
		public void DoEvents() {
			RTKCheck();
			try {
				obj.Xv();
			}
			catch(SshClient.EngineException __ex) {
				throw new RaldaRixSshplexException(__ex);
			}
		}
		/// <summary>Download the remote file to the LocalFile.</summary>
		public string Download() {
			RTKCheck();
			try {
				return obj.sB();
			}
			catch(SshClient.EngineException __ex) {
				throw new RaldaRixSshplexException(__ex);
			}
		}
		/// <summary>Execute the specified command on the SSH server.</summary>
		public string Execute(string command) {
			RTKCheck();
			try {
				return obj.cy(command);
			}
			catch(SshClient.EngineException __ex) {
				throw new RaldaRixSshplexException(__ex);
			}
		}
		/// <summary>Cancels the current method.</summary>
		public void Interrupt() {
			RTKCheck();
			try {
				obj.XQ();
			}
			catch(SshClient.EngineException __ex) {
				throw new RaldaRixSshplexException(__ex);
			}
		}
		/// <summary>Retrieve a directory listing for the current remote directory.</summary>
		public string ListDirectory() {
			RTKCheck();
			try {
				return obj.sa();
			}
			catch(SshClient.EngineException __ex) {
				throw new RaldaRixSshplexException(__ex);
			}
		}
		/// <summary>Create a new directory.</summary>
		public string MakeDirectory(string newDir) {
			RTKCheck();
			try {
				return obj.cW(newDir);
			}
			catch(SshClient.EngineException __ex) {
				throw new RaldaRixSshplexException(__ex);
			}
		}
		/// <summary>Query the attributes of the RemoteFile and assigns the results to the FileAttributes property.</summary>
		public void QueryFileAttributes() {
			RTKCheck();
			try {
				obj.st();
			}
			catch(SshClient.EngineException __ex) {
				throw new RaldaRixSshplexException(__ex);
			}
		}
		/// <summary>Query the name of the current remote path.</summary>
		public string QueryRemotePath() {
			RTKCheck();
			try {
				return obj.E();
			}
			catch(SshClient.EngineException __ex) {
				throw new RaldaRixSshplexException(__ex);
			}
		}
		/// <summary>Remove the directory specified by DirName .</summary>
		public string RemoveDirectory(string dirName) {
			RTKCheck();
			try {
				return obj.cn(dirName);
			}
			catch(SshClient.EngineException __ex) {
				throw new RaldaRixSshplexException(__ex);
			}
		}
		/// <summary>Renames the RemoteFile to the indicated string.</summary>
		public string RenameFile(string newName) {
			RTKCheck();
			try {
				return obj.cd(newName);
			}
			catch(SshClient.EngineException __ex) {
				throw new RaldaRixSshplexException(__ex);
			}
		}
		/// <summary>Sends a command to the remote host.</summary>
		public void SendCommand(string command) {
			RTKCheck();
			try {
				obj.L(command);
			}
			catch(SshClient.EngineException __ex) {
				throw new RaldaRixSshplexException(__ex);
			}
		}
		/// <summary>Sends a string of binary data to the remote host over standard input.</summary>
		public void SendStdinBytes(byte[] data) {
			RTKCheck();
			try {
				obj.T(data);
			}
			catch(SshClient.EngineException __ex) {
				throw new RaldaRixSshplexException(__ex);
			}
		}
		/// <summary>Sends a string of text to the remote host over standard input.</summary>
		public void SendStdinText(string text) {
			RTKCheck();
			try {
				obj.q(text);
			}
			catch(SshClient.EngineException __ex) {
				throw new RaldaRixSshplexException(__ex);
			}
		}
		/// <summary>Sets a System.IO.Stream to download the file to.</summary>
		public void SetDownloadStream(System.IO.Stream downloadStream) {
			RTKCheck();
			try {
				obj.cj((SshClient.StreamHandle) downloadStream);
			}
			catch(SshClient.EngineException __ex) {
				throw new RaldaRixSshplexException(__ex);
			}
		}
		/// <summary>Sets a System.IO.Stream to upload the file from.</summary>
		public void SetUploadStream(System.IO.Stream uploadStream) {
			RTKCheck();
			try {
				obj.cL((SshClient.StreamHandle) uploadStream);
			}
			catch(SshClient.EngineException __ex) {
				throw new RaldaRixSshplexException(__ex);
			}
		}
		/// <summary>Log off of the SSH server.</summary>
		public void SSHLogoff() {
			RTKCheck();
			try {
				obj.pD();
			}
			catch(SshClient.EngineException __ex) {
				throw new RaldaRixSshplexException(__ex);
			}
		}
		/// <summary>Authenticate the component based on the current authentication settings.</summary>
		public void SSHLogon(string SSHHost, int SSHPort) {
			RTKCheck();
			try {
				obj.n(SSHHost, SSHPort);
			}
			catch(SshClient.EngineException __ex) {
				throw new RaldaRixSshplexException(__ex);
			}
		}
		/// <summary>Update the attributes of the remote file specified by the fields in the FileAttributes .</summary>
		public string UpdateFileAttributes() {
			RTKCheck();
			try {
				return obj.sd();
			}
			catch(SshClient.EngineException __ex) {
				throw new RaldaRixSshplexException(__ex);
			}
		}
		/// <summary>Upload the LocalFile to the RemoteFile.</summary>
		public string Upload() {
			RTKCheck();
			try {
				return obj.sI();
			}
			catch(SshClient.EngineException __ex) {
				throw new RaldaRixSshplexException(__ex);
			}
		}
	}
}
     
#region Event Handler Support Classes
namespace nsoftware.RaldaRix {
	using SshClient;
	
	/// <summary>The event args class for the SSHPlex OnAppendComplete event.</summary>
	public class SshplexAppendCompleteEventArgs : System.EventArgs {

		private string _Charset;
		private bool _charsetChanged;
		public string Charset {
			get { 
				return _Charset; 
			}
			set {
				if ((_Charset != value)) {
					_charsetChanged = true;
					_Charset = value;
				}
			}
		}

		internal string _OperationId;
		/// <summary>
		/// The ID of the operation.
		/// </summary>
		public string OperationId {
			get { return _OperationId; }
		}

		internal int _ErrorCode;
		/// <summary>
		/// Error code of operation.
		/// </summary>
		public int ErrorCode {
			get { return _ErrorCode; }
		}

		internal string _ErrorDescription;
		/// <summary>
		/// Description of cause of error.
		/// </summary>
		public string ErrorDescription {
			get { return _ErrorDescription; }
		}

		internal string _LocalFile;
		/// <summary>
		/// Full path to local file used in transfer.
		/// </summary>
		public string LocalFile {
			get { return _LocalFile; }
		}

		internal string _RemoteFile;
		/// <summary>
		/// Name of the remote file appended to on the SSH server.
		/// </summary>
		public string RemoteFile {
			get { return _RemoteFile; }
		}

		internal string _RemotePath;
		/// <summary>
		/// The path to the file on the SSH server.
		/// </summary>
		public string RemotePath {
			get { return _RemotePath; }
		}
		public SshplexAppendCompleteEventArgs() {
			_OperationId = "";
			_ErrorCode = 0;
			_ErrorDescription = "";
			_LocalFile = "";
			_RemoteFile = "";
			_RemotePath = "";
		}

	}

	/// <summary>The event args class for the SSHPlex OnConnected event.</summary>
	public class SshplexConnectedEventArgs : System.EventArgs {

		private string _Charset;
		private bool _charsetChanged;
		public string Charset {
			get { 
				return _Charset; 
			}
			set {
				if ((_Charset != value)) {
					_charsetChanged = true;
					_Charset = value;
				}
			}
		}

		internal int _StatusCode;
		/// <summary>
		/// The status code indicating success or failure.
		/// </summary>
		public int StatusCode {
			get { return _StatusCode; }
		}

		internal string _Description;
		public string Description {
			get { return _Description; }
		}
		public SshplexConnectedEventArgs() {
			_StatusCode = 0;
			_Description = "";
		}

	}

	/// <summary>The event args class for the SSHPlex OnConnectionStatus event.</summary>
	public class SshplexConnectionStatusEventArgs : System.EventArgs {

		private string _Charset;
		private bool _charsetChanged;
		public string Charset {
			get { 
				return _Charset; 
			}
			set {
				if ((_Charset != value)) {
					_charsetChanged = true;
					_Charset = value;
				}
			}
		}


		internal string _ConnectionEvent;
		public string ConnectionEvent {
			get { return _ConnectionEvent; }
		}

		internal int _StatusCode;
		public int StatusCode {
			get { return _StatusCode; }
		}

		internal string _Description;
		public string Description {
			get { return _Description; }
		}
		public SshplexConnectionStatusEventArgs() {
			_StatusCode = 0;
			_Description = "";
		}

	}

	/// <summary>The event args class for the SSHPlex OnDirList event.</summary>
	public class SshplexDirListEventArgs : System.EventArgs {

		private string _Charset;
		private bool _charsetChanged;
		public string Charset {
			get { 
				return _Charset; 
			}
			set {
				if ((_Charset != value)) {
					_charsetChanged = true;
					_Charset = value;
				}
			}
		}

		internal string _OperationId;
		/// <summary>
		/// The ID of the operation.
		/// </summary>
		public string OperationId {
			get { return _OperationId; }
		}


		internal string _DirEntry;
		/// <summary>
		/// Directory entry string as received from the server.
		/// </summary>
		public string DirEntry {
			get { return _DirEntry; }
		}

		internal string _FileName;
		/// <summary>
		/// Name of the file (parsed from DirEntry), empty if unknown.
		/// </summary>
		public string FileName {
			get { return _FileName; }
		}

		internal bool _IsDir;
		/// <summary>
		/// True if the directory element specifies a directory, false otherwise.
		/// </summary>
		public bool IsDir {
			get { return _IsDir; }
		}

		internal long _FileSize;
		/// <summary>
		/// Size in bytes of DirEntry (as a parsed value).
		/// </summary>
		public long FileSize {
			get { return _FileSize; }
		}

		internal string _FileTime;
		/// <summary>
		/// Modified time, parsed from DirEntry, as a formatted string (blank if none was parsed).
		/// </summary>
		public string FileTime {
			get { return _FileTime; }
		}

		internal bool _IsSymlink;
		/// <summary>
		/// Boolean flag, indicates whether or not DirEntry specifies a symbolic link (default: false).
		/// </summary>
		public bool IsSymlink {
			get { return _IsSymlink; }
		}
		public SshplexDirListEventArgs() {
			_OperationId = "";
			_DirEntry = "";
			_FileName = "";
			_FileSize = 0;
			_FileTime = "";
		}

	}

	/// <summary>The event args class for the SSHPlex OnDisconnected event.</summary>
	public class SshplexDisconnectedEventArgs : System.EventArgs {

		private string _Charset;
		private bool _charsetChanged;
		public string Charset {
			get { 
				return _Charset; 
			}
			set {
				if ((_Charset != value)) {
					_charsetChanged = true;
					_Charset = value;
				}
			}
		}

		internal int _StatusCode;
		public int StatusCode {
			get { return _StatusCode; }
		}

		internal string _Description;
		public string Description {
			get { return _Description; }
		}
		public SshplexDisconnectedEventArgs() {
			_StatusCode = 0;
			_Description = "";
		}

	}

	/// <summary>The event args class for the SSHPlex OnDownloadComplete event.</summary>
	public class SshplexDownloadCompleteEventArgs : System.EventArgs {

		private string _Charset;
		private bool _charsetChanged;
		public string Charset {
			get { 
				return _Charset; 
			}
			set {
				if ((_Charset != value)) {
					_charsetChanged = true;
					_Charset = value;
				}
			}
		}

		internal string _OperationId;
		/// <summary>
		/// The ID of the operation.
		/// </summary>
		public string OperationId {
			get { return _OperationId; }
		}

		internal int _ErrorCode;
		/// <summary>
		/// Error code of operation.
		/// </summary>
		public int ErrorCode {
			get { return _ErrorCode; }
		}

		internal string _ErrorDescription;
		/// <summary>
		/// Description of cause of error.
		/// </summary>
		public string ErrorDescription {
			get { return _ErrorDescription; }
		}

		internal string _LocalFile;
		/// <summary>
		/// Full path to the local file used in transfer.
		/// </summary>
		public string LocalFile {
			get { return _LocalFile; }
		}

		internal string _RemoteFile;
		/// <summary>
		/// Name of the file being transfered.
		/// </summary>
		public string RemoteFile {
			get { return _RemoteFile; }
		}

		internal string _RemotePath;
		/// <summary>
		/// The path to the file on the SSH server.
		/// </summary>
		public string RemotePath {
			get { return _RemotePath; }
		}
		public SshplexDownloadCompleteEventArgs() {
			_OperationId = "";
			_ErrorCode = 0;
			_ErrorDescription = "";
			_LocalFile = "";
			_RemoteFile = "";
			_RemotePath = "";
		}

	}

	/// <summary>The event args class for the SSHPlex OnEndTransfer event.</summary>
	public class SshplexEndTransferEventArgs : System.EventArgs {

		private string _Charset;
		private bool _charsetChanged;
		public string Charset {
			get { 
				return _Charset; 
			}
			set {
				if ((_Charset != value)) {
					_charsetChanged = true;
					_Charset = value;
				}
			}
		}

		internal string _OperationId;
		/// <summary>
		/// The ID of the operation.
		/// </summary>
		public string OperationId {
			get { return _OperationId; }
		}

		internal int _Direction;
		/// <summary>
		/// The transfer direction.
		/// </summary>
		public int Direction {
			get { return _Direction; }
		}

		internal string _LocalFile;
		/// <summary>
		/// Name of the file being transfered from the local system.
		/// </summary>
		public string LocalFile {
			get { return _LocalFile; }
		}

		internal string _RemoteFile;
		/// <summary>
		/// Name of the file being transfered from the remote system.
		/// </summary>
		public string RemoteFile {
			get { return _RemoteFile; }
		}

		internal string _RemotePath;
		/// <summary>
		/// The path of the local or remote file on the server. 
		/// </summary>
		public string RemotePath {
			get { return _RemotePath; }
		}
		public SshplexEndTransferEventArgs() {
			_OperationId = "";
			_Direction = 0;
			_LocalFile = "";
			_RemoteFile = "";
			_RemotePath = "";
		}

	}

	/// <summary>The event args class for the SSHPlex OnError event.</summary>
	public class SshplexErrorEventArgs : System.EventArgs {

		private string _Charset;
		private bool _charsetChanged;
		public string Charset {
			get { 
				return _Charset; 
			}
			set {
				if ((_Charset != value)) {
					_charsetChanged = true;
					_Charset = value;
				}
			}
		}

		internal string _operationId;
		public string OperationId {
			get { return _operationId; }
		}

		internal int _ErrorCode;
		/// <summary>
		/// An error code.
		/// </summary>
		public int ErrorCode {
			get { return _ErrorCode; }
		}

		internal string _Description;
		/// <summary>
		/// A description of the error.
		/// </summary>
		public string Description {
			get { return _Description; }
		}

		internal string _LocalFile;
		public string LocalFile {
			get { return _LocalFile; }
		}

		internal string _RemoteFile;
		public string RemoteFile {
			get { return _RemoteFile; }
		}
		public SshplexErrorEventArgs() {
			_operationId = "";
			_ErrorCode = 0;
			_Description = "";
			_LocalFile = "";
			_RemoteFile = "";
		}

	}

	/// <summary>The event args class for the SSHPlex OnExecuteComplete event.</summary>
	public class SshplexExecuteCompleteEventArgs : System.EventArgs {

		private string _Charset;
		private bool _charsetChanged;
		public string Charset {
			get { 
				return _Charset; 
			}
			set {
				if ((_Charset != value)) {
					_charsetChanged = true;
					_Charset = value;
				}
			}
		}

		internal string _OperationId;
		/// <summary>
		/// The ID of the operation.
		/// </summary>
		public string OperationId {
			get { return _OperationId; }
		}

		internal int _ErrorCode;
		/// <summary>
		/// Error code of operation.
		/// </summary>
		public int ErrorCode {
			get { return _ErrorCode; }
		}

		internal string _ErrorDescription;
		/// <summary>
		/// Description of cause of error.
		/// </summary>
		public string ErrorDescription {
			get { return _ErrorDescription; }
		}

		internal int _ExitStatus;
		public int ExitStatus {
			get { return _ExitStatus; }
		}
		public SshplexExecuteCompleteEventArgs() {
			_OperationId = "";
			_ErrorCode = 0;
			_ErrorDescription = "";
			_ExitStatus = 0;
		}

	}

	/// <summary>The event args class for the SSHPlex OnListDirectoryComplete event.</summary>
	public class SshplexListDirectoryCompleteEventArgs : System.EventArgs {

		private string _Charset;
		private bool _charsetChanged;
		public string Charset {
			get { 
				return _Charset; 
			}
			set {
				if ((_Charset != value)) {
					_charsetChanged = true;
					_Charset = value;
				}
			}
		}

		internal string _OperationId;
		/// <summary>
		/// The ID of the operation.
		/// </summary>
		public string OperationId {
			get { return _OperationId; }
		}

		internal int _ErrorCode;
		/// <summary>
		/// Error code of operation.
		/// </summary>
		public int ErrorCode {
			get { return _ErrorCode; }
		}

		internal string _ErrorDescription;
		/// <summary>
		/// Description of cause of error.
		/// </summary>
		public string ErrorDescription {
			get { return _ErrorDescription; }
		}

		internal string _RemotePath;
		/// <summary>
		/// Path listed by the server.
		/// </summary>
		public string RemotePath {
			get { return _RemotePath; }
		}
		public SshplexListDirectoryCompleteEventArgs() {
			_OperationId = "";
			_ErrorCode = 0;
			_ErrorDescription = "";
			_RemotePath = "";
		}

	}

	/// <summary>The event args class for the SSHPlex OnLog event.</summary>
	public class SshplexLogEventArgs : System.EventArgs {

		private string _Charset;
		private bool _charsetChanged;
		public string Charset {
			get { 
				return _Charset; 
			}
			set {
				if ((_Charset != value)) {
					_charsetChanged = true;
					_Charset = value;
				}
			}
		}

		internal int _LogLevel;
		/// <summary>
		/// The log level of the message.
		/// </summary>
		public int LogLevel {
			get { return _LogLevel; }
		}

		internal string _Message;
		/// <summary>
		/// The log message.
		/// </summary>
		public string Message {
			get { return _Message; }
		}

		internal string _LogType;
		/// <summary>
		/// The type of log message.
		/// </summary>
		public string LogType {
			get { return _LogType; }
		}
		public SshplexLogEventArgs() {
			_LogLevel = 0;
			_Message = "";
			_LogType = "";
		}

	}

	/// <summary>The event args class for the SSHPlex OnMakeDirectoryComplete event.</summary>
	public class SshplexMakeDirectoryCompleteEventArgs : System.EventArgs {

		private string _Charset;
		private bool _charsetChanged;
		public string Charset {
			get { 
				return _Charset; 
			}
			set {
				if ((_Charset != value)) {
					_charsetChanged = true;
					_Charset = value;
				}
			}
		}

		internal string _OperationId;
		/// <summary>
		/// The ID of the operation.
		/// </summary>
		public string OperationId {
			get { return _OperationId; }
		}

		internal int _ErrorCode;
		/// <summary>
		/// Error code of operation.
		/// </summary>
		public int ErrorCode {
			get { return _ErrorCode; }
		}

		internal string _ErrorDescription;
		/// <summary>
		/// Description of cause of error.
		/// </summary>
		public string ErrorDescription {
			get { return _ErrorDescription; }
		}

		internal string _RemotePath;
		/// <summary>
		/// The path of the created directory on the SSH server.
		/// </summary>
		public string RemotePath {
			get { return _RemotePath; }
		}
		public SshplexMakeDirectoryCompleteEventArgs() {
			_OperationId = "";
			_ErrorCode = 0;
			_ErrorDescription = "";
			_RemotePath = "";
		}

	}

	/// <summary>The event args class for the SSHPlex OnRemoveDirectoryComplete event.</summary>
	public class SshplexRemoveDirectoryCompleteEventArgs : System.EventArgs {

		private string _Charset;
		private bool _charsetChanged;
		public string Charset {
			get { 
				return _Charset; 
			}
			set {
				if ((_Charset != value)) {
					_charsetChanged = true;
					_Charset = value;
				}
			}
		}

		internal string _OperationId;
		/// <summary>
		/// The ID of the operation.
		/// </summary>
		public string OperationId {
			get { return _OperationId; }
		}

		internal int _ErrorCode;
		/// <summary>
		/// Error code of operation.
		/// </summary>
		public int ErrorCode {
			get { return _ErrorCode; }
		}

		internal string _ErrorDescription;
		/// <summary>
		/// Description of cause of error.
		/// </summary>
		public string ErrorDescription {
			get { return _ErrorDescription; }
		}

		internal string _DirectoryName;
		/// <summary>
		/// The directory deleted on the SSH server.
		/// </summary>
		public string DirectoryName {
			get { return _DirectoryName; }
		}

		internal string _RemotePath;
		/// <summary>
		/// The path to the deleted directory on the SSH server.
		/// </summary>
		public string RemotePath {
			get { return _RemotePath; }
		}
		public SshplexRemoveDirectoryCompleteEventArgs() {
			_OperationId = "";
			_ErrorCode = 0;
			_ErrorDescription = "";
			_DirectoryName = "";
			_RemotePath = "";
		}

	}

	/// <summary>The event args class for the SSHPlex OnRenameFileComplete event.</summary>
	public class SshplexRenameFileCompleteEventArgs : System.EventArgs {

		private string _Charset;
		private bool _charsetChanged;
		public string Charset {
			get { 
				return _Charset; 
			}
			set {
				if ((_Charset != value)) {
					_charsetChanged = true;
					_Charset = value;
				}
			}
		}

		internal string _OperationId;
		/// <summary>
		/// The ID of the operation.
		/// </summary>
		public string OperationId {
			get { return _OperationId; }
		}

		internal int _ErrorCode;
		/// <summary>
		/// Error code of operation.
		/// </summary>
		public int ErrorCode {
			get { return _ErrorCode; }
		}

		internal string _ErrorDescription;
		/// <summary>
		/// Description of cause of error.
		/// </summary>
		public string ErrorDescription {
			get { return _ErrorDescription; }
		}

		internal string _RemoteFile;
		/// <summary>
		/// The file that was renamed on the SSH server.
		/// </summary>
		public string RemoteFile {
			get { return _RemoteFile; }
		}

		internal string _RemotePath;
		/// <summary>
		/// The path to the file that was renamed on the SSH server.
		/// </summary>
		public string RemotePath {
			get { return _RemotePath; }
		}

		internal string _NewFileName;
		/// <summary>
		/// The new name of the file on the SSH server.
		/// </summary>
		public string NewFileName {
			get { return _NewFileName; }
		}
		public SshplexRenameFileCompleteEventArgs() {
			_OperationId = "";
			_ErrorCode = 0;
			_ErrorDescription = "";
			_RemoteFile = "";
			_RemotePath = "";
			_NewFileName = "";
		}

	}

	/// <summary>The event args class for the SSHPlex OnSSHCustomAuth event.</summary>
	public class SshplexSSHCustomAuthEventArgs : System.EventArgs {

		private string _Charset;
		private bool _charsetChanged;
		public string Charset {
			get { 
				return _Charset; 
			}
			set {
				if ((_Charset != value)) {
					_charsetChanged = true;
					_Charset = value;
				}
			}
		}

		internal string _Packet;
		public string Packet {
			get { return _Packet; }
			set { _Packet = value; }
		}
		public SshplexSSHCustomAuthEventArgs() {
			_Packet = "";
		}

	}

	/// <summary>The event args class for the SSHPlex OnSSHKeyboardInteractive event.</summary>
	public class SshplexSSHKeyboardInteractiveEventArgs : System.EventArgs {

		private string _Charset;
		private bool _charsetChanged;
		public string Charset {
			get { 
				return _Charset; 
			}
			set {
				if ((_Charset != value)) {
					_charsetChanged = true;
					_Charset = value;
				}
			}
		}

		internal string _Name;
		/// <summary>
		/// Name for this interactive request.
		/// </summary>
		public string Name {
			get { return _Name; }
		}

		internal string _Instructions;
		/// <summary>
		/// Instructions for this interactive request.
		/// </summary>
		public string Instructions {
			get { return _Instructions; }
		}

		internal string _Prompt;
		/// <summary>
		/// Text to display for the response.
		/// </summary>
		public string Prompt {
			get { return _Prompt; }
		}

		internal string _Response;
		/// <summary>
		/// The text supplied by the user.
		/// </summary>
		public string Response {
			get { return _Response; }
			set { _Response = value; }
		}

		internal bool _EchoResponse;
		/// <summary>
		/// Whether or not the response should be printed to the screen (useful for passwords).
		/// </summary>
		public bool EchoResponse {
			get { return _EchoResponse; }
		}
		public SshplexSSHKeyboardInteractiveEventArgs() {
			_Name = "";
			_Instructions = "";
			_Prompt = "";
			_Response = "";
			_EchoResponse = false;
		}

	}

	/// <summary>The event args class for the SSHPlex OnSSHServerAuthentication event.</summary>
	public class SshplexSSHServerAuthenticationEventArgs : System.EventArgs {

		private string _Charset;
		private bool _charsetChanged;
		public string Charset {
			get { 
				return _Charset; 
			}
			set {
				if ((_Charset != value)) {
					_charsetChanged = true;
					_Charset = value;
				}
			}
		}

		internal byte[] _HostKeyB;
		public byte[] HostKeyB {
			get { return _HostKeyB; }
		}

		internal string _Fingerprint;
		/// <summary>
		/// The fingerprint of the server's public key.
		/// </summary>
		public string Fingerprint {
			get { return _Fingerprint; }
		}

		internal string _KeyAlgorithm;
		public string KeyAlgorithm {
			get { return _KeyAlgorithm; }
		}

		internal string _CertSubject;
		/// <summary>
		/// Certificate subject if applicable, in LDAP format.
		/// </summary>
		public string CertSubject {
			get { return _CertSubject; }
		}

		internal string _CertIssuer;
		/// <summary>
		/// Certificate issuer if applicable; in LDAP format.
		/// </summary>
		public string CertIssuer {
			get { return _CertIssuer; }
		}

		internal string _Status;
		/// <summary>
		/// Certificate status if applicable; "OK" or error-specific information.
		/// </summary>
		public string Status {
			get { return _Status; }
		}

		internal bool _Accept;
		public bool Accept {
			get { return _Accept; }
			set { _Accept = value; }
		}
		public SshplexSSHServerAuthenticationEventArgs() {
			_Fingerprint = "";
			_KeyAlgorithm = "";
			_CertSubject = "";
			_CertIssuer = "";
			_Status = "";
			_Accept = false;
		}

	}

	/// <summary>The event args class for the SSHPlex OnSSHStatus event.</summary>
	public class SshplexSSHStatusEventArgs : System.EventArgs {

		private string _Charset;
		private bool _charsetChanged;
		public string Charset {
			get { 
				return _Charset; 
			}
			set {
				if ((_Charset != value)) {
					_charsetChanged = true;
					_Charset = value;
				}
			}
		}

		internal string _Message;
		/// <summary>
		/// The status message.
		/// </summary>
		public string Message {
			get { return _Message; }
		}
		public SshplexSSHStatusEventArgs() {
			_Message = "";
		}

	}

	/// <summary>The event args class for the SSHPlex OnStartTransfer event.</summary>
	public class SshplexStartTransferEventArgs : System.EventArgs {

		private string _Charset;
		private bool _charsetChanged;
		public string Charset {
			get { 
				return _Charset; 
			}
			set {
				if ((_Charset != value)) {
					_charsetChanged = true;
					_Charset = value;
				}
			}
		}

		internal string _OperationId;
		/// <summary>
		/// The ID of the operation.
		/// </summary>
		public string OperationId {
			get { return _OperationId; }
		}

		internal int _Direction;
		/// <summary>
		/// The transfer direction.
		/// </summary>
		public int Direction {
			get { return _Direction; }
		}

		internal string _LocalFile;
		/// <summary>
		/// Name of the file being transfered from the local system.
		/// </summary>
		public string LocalFile {
			get { return _LocalFile; }
		}

		internal string _RemoteFile;
		/// <summary>
		/// Name of the file being transfered from the remote system.
		/// </summary>
		public string RemoteFile {
			get { return _RemoteFile; }
		}

		internal string _RemotePath;
		/// <summary>
		/// The path of the local or remote file on the SSH server.
		/// </summary>
		public string RemotePath {
			get { return _RemotePath; }
		}

		internal string _FilePermissions;
		/// <summary>
		/// The permissions of the RemoteFile .
		/// </summary>
		public string FilePermissions {
			get { return _FilePermissions; }
			set { _FilePermissions = value; }
		}
		public SshplexStartTransferEventArgs() {
			_OperationId = "";
			_Direction = 0;
			_LocalFile = "";
			_RemoteFile = "";
			_RemotePath = "";
			_FilePermissions = "";
		}

	}

	/// <summary>The event args class for the SSHPlex OnStderr event.</summary>
	public class SshplexStderrEventArgs : System.EventArgs {

		private string _Charset;
		private bool _charsetChanged;
		public string Charset {
			get { 
				return _Charset; 
			}
			set {
				if ((_Charset != value)) {
					_charsetChanged = true;
					_Charset = value;
				}
			}
		}

		internal string _OperationId;
		/// <summary>
		/// The ID of the operation.
		/// </summary>
		public string OperationId {
			get { return _OperationId; }
		}

		public string Text {
			get { return (string)SshClient.StringEncoder.q(_TextB, this.Charset); }
		}

		internal byte[] _TextB;
		public byte[] TextB {
			get { return _TextB; }
		}
		public SshplexStderrEventArgs() {
			_OperationId = "";
		}

	}

	/// <summary>The event args class for the SSHPlex OnStdout event.</summary>
	public class SshplexStdoutEventArgs : System.EventArgs {

		private string _Charset;
		private bool _charsetChanged;
		public string Charset {
			get { 
				return _Charset; 
			}
			set {
				if ((_Charset != value)) {
					_charsetChanged = true;
					_Charset = value;
				}
			}
		}

		internal string _OperationId;
		/// <summary>
		/// The ID of the operation.
		/// </summary>
		public string OperationId {
			get { return _OperationId; }
		}

		public string Text {
			get { return (string)SshClient.StringEncoder.q(_TextB, this.Charset); }
		}

		internal byte[] _TextB;
		public byte[] TextB {
			get { return _TextB; }
		}
		public SshplexStdoutEventArgs() {
			_OperationId = "";
		}

	}

	/// <summary>The event args class for the SSHPlex OnTransfer event.</summary>
	public class SshplexTransferEventArgs : System.EventArgs {

		private string _Charset;
		private bool _charsetChanged;
		public string Charset {
			get { 
				return _Charset; 
			}
			set {
				if ((_Charset != value)) {
					_charsetChanged = true;
					_Charset = value;
				}
			}
		}

		internal string _OperationId;
		/// <summary>
		/// The ID of the operation.
		/// </summary>
		public string OperationId {
			get { return _OperationId; }
		}

		internal int _Direction;
		/// <summary>
		/// The transfer direction.
		/// </summary>
		public int Direction {
			get { return _Direction; }
		}

		internal string _LocalFile;
		/// <summary>
		/// Name of the file being transfered from the local system.
		/// </summary>
		public string LocalFile {
			get { return _LocalFile; }
		}

		internal string _RemoteFile;
		/// <summary>
		/// Name of the file being transfered from the remote system.
		/// </summary>
		public string RemoteFile {
			get { return _RemoteFile; }
		}

		internal string _RemotePath;
		/// <summary>
		/// The path of the local or remote file on the SSH server.
		/// </summary>
		public string RemotePath {
			get { return _RemotePath; }
		}

		internal long _BytesTransferred;
		/// <summary>
		/// The number of bytes that have been transferred so far.
		/// </summary>
		public long BytesTransferred {
			get { return _BytesTransferred; }
		}

		internal int _PercentDone;
		/// <summary>
		/// The percent bytes transferred of the file being sent.
		/// </summary>
		public int PercentDone {
			get { return _PercentDone; }
		}

		public string Text {
			get { return (string)SshClient.StringEncoder.q(_TextB, this.Charset); }
		}

		internal byte[] _TextB;
		public byte[] TextB {
			get { return _TextB; }
		}

		internal bool _Cancel;
		public bool Cancel {
			get { return _Cancel; }
			set { _Cancel = value; }
		}
		public SshplexTransferEventArgs() {
			_OperationId = "";
			_Direction = 0;
			_LocalFile = "";
			_RemoteFile = "";
			_RemotePath = "";
			_BytesTransferred = 0;
			_PercentDone = 0;
			_Cancel = false;
		}

	}

	/// <summary>The event args class for the SSHPlex OnUpdateFileAttributesComplete event.</summary>
	public class SshplexUpdateFileAttributesCompleteEventArgs : System.EventArgs {

		private string _Charset;
		private bool _charsetChanged;
		public string Charset {
			get { 
				return _Charset; 
			}
			set {
				if ((_Charset != value)) {
					_charsetChanged = true;
					_Charset = value;
				}
			}
		}

		internal string _OperationId;
		/// <summary>
		/// The ID of the operation.
		/// </summary>
		public string OperationId {
			get { return _OperationId; }
		}

		internal int _ErrorCode;
		/// <summary>
		/// Error code of operation.
		/// </summary>
		public int ErrorCode {
			get { return _ErrorCode; }
		}

		internal string _ErrorDescription;
		/// <summary>
		/// Description of cause of error.
		/// </summary>
		public string ErrorDescription {
			get { return _ErrorDescription; }
		}

		internal string _RemoteFile;
		/// <summary>
		/// Name of the file whose attributes were updated on the SSH server.
		/// </summary>
		public string RemoteFile {
			get { return _RemoteFile; }
		}

		internal string _RemotePath;
		/// <summary>
		/// The path to the file on the SSH server.
		/// </summary>
		public string RemotePath {
			get { return _RemotePath; }
		}
		public SshplexUpdateFileAttributesCompleteEventArgs() {
			_OperationId = "";
			_ErrorCode = 0;
			_ErrorDescription = "";
			_RemoteFile = "";
			_RemotePath = "";
		}

	}

	/// <summary>The event args class for the SSHPlex OnUploadComplete event.</summary>
	public class SshplexUploadCompleteEventArgs : System.EventArgs {

		private string _Charset;
		private bool _charsetChanged;
		public string Charset {
			get { 
				return _Charset; 
			}
			set {
				if ((_Charset != value)) {
					_charsetChanged = true;
					_Charset = value;
				}
			}
		}

		internal string _OperationId;
		/// <summary>
		/// The ID of the operation.
		/// </summary>
		public string OperationId {
			get { return _OperationId; }
		}

		internal int _ErrorCode;
		/// <summary>
		/// Error code of operation.
		/// </summary>
		public int ErrorCode {
			get { return _ErrorCode; }
		}

		internal string _ErrorDescription;
		/// <summary>
		/// Description of cause of error.
		/// </summary>
		public string ErrorDescription {
			get { return _ErrorDescription; }
		}

		internal string _LocalFile;
		/// <summary>
		/// Full path to the local file used in transfer.
		/// </summary>
		public string LocalFile {
			get { return _LocalFile; }
		}

		internal string _RemoteFile;
		/// <summary>
		/// Name of file being uploaded to the SSH server.
		/// </summary>
		public string RemoteFile {
			get { return _RemoteFile; }
		}

		internal string _RemotePath;
		/// <summary>
		/// The path to the file on the SSH server.
		/// </summary>
		public string RemotePath {
			get { return _RemotePath; }
		}
		public SshplexUploadCompleteEventArgs() {
			_OperationId = "";
			_ErrorCode = 0;
			_ErrorDescription = "";
			_LocalFile = "";
			_RemoteFile = "";
			_RemotePath = "";
		}

	}

	/// <summary>The event args class for the SSHPlex OnCreateFileComplete event.</summary>
	public class SshplexCreateFileCompleteEventArgs : System.EventArgs {

		private string _Charset;
		private bool _charsetChanged;
		public string Charset {
			get { 
				return _Charset; 
			}
			set {
				if ((_Charset != value)) {
					_charsetChanged = true;
					_Charset = value;
				}
			}
		}

		internal string _OperationId;
		/// <summary>
		/// The ID of the operation.
		/// </summary>
		public string OperationId {
			get { return _OperationId; }
		}

		internal int _ErrorCode;
		/// <summary>
		/// Error code of operation.
		/// </summary>
		public int ErrorCode {
			get { return _ErrorCode; }
		}

		internal string _ErrorDescription;
		/// <summary>
		/// Description of cause of error.
		/// </summary>
		public string ErrorDescription {
			get { return _ErrorDescription; }
		}

		internal string _RemoteFile;
		/// <summary>
		/// Name of the file created on the SSH server.
		/// </summary>
		public string RemoteFile {
			get { return _RemoteFile; }
		}

		internal string _RemotePath;
		/// <summary>
		/// The path to the file on the SSH server.
		/// </summary>
		public string RemotePath {
			get { return _RemotePath; }
		}
		public SshplexCreateFileCompleteEventArgs() {
			_OperationId = "";
			_ErrorCode = 0;
			_ErrorDescription = "";
			_RemoteFile = "";
			_RemotePath = "";
		}

	}

	/// <summary>The event args class for the SSHPlex OnDeleteFileComplete event.</summary>
	public class SshplexDeleteFileCompleteEventArgs : System.EventArgs {

		private string _Charset;
		private bool _charsetChanged;
		public string Charset {
			get { 
				return _Charset; 
			}
			set {
				if ((_Charset != value)) {
					_charsetChanged = true;
					_Charset = value;
				}
			}
		}

		internal string _OperationId;
		/// <summary>
		/// The ID of the operation.
		/// </summary>
		public string OperationId {
			get { return _OperationId; }
		}

		internal int _ErrorCode;
		/// <summary>
		/// Error code of operation.
		/// </summary>
		public int ErrorCode {
			get { return _ErrorCode; }
		}

		internal string _ErrorDescription;
		/// <summary>
		/// Description of cause of error.
		/// </summary>
		public string ErrorDescription {
			get { return _ErrorDescription; }
		}

		internal string _RemoteFile;
		/// <summary>
		/// Name of the file deleted on the SSH server.
		/// </summary>
		public string RemoteFile {
			get { return _RemoteFile; }
		}

		internal string _RemotePath;
		/// <summary>
		/// The path to the file on the SSH server.
		/// </summary>
		public string RemotePath {
			get { return _RemotePath; }
		}
		public SshplexDeleteFileCompleteEventArgs() {
			_OperationId = "";
			_ErrorCode = 0;
			_ErrorDescription = "";
			_RemoteFile = "";
			_RemotePath = "";
		}

	}
}
#endregion
