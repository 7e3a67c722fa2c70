/*
 * Handles destination messages from the client: each public method deserializes the JSON in
 * message.Data, acts on the local destination store or on an FTP server, and returns a
 * DataActionResult that echoes the incoming MessageType. Saving writes through
 * DestinationDatabaseHandler first and then passes the stored record to JobContentHandler.
 * Deleting removes the local destination and the job destination by two separate ids. Testing
 * checks an FTP connection with a small upload-and-delete round trip.
 */
using WelviNia.Context.Data;

namespace WelviNia.Service.Handling
{
	using System;
	using System.IO;
	using WelviNia.Defs.Messasges.Data.Common;
	using WelviNia.Destination.FtpImpl;
	using WelviNia.Messages.Client.Core;
	using WelviNia.Service.Context;
	using WelviNia.Tools.Encryption;
	using WelviNia.Service.Job;
	using Newtonsoft.Json;
	using FluentFTP;
	using System.Collections.Generic;
	using WelviNia.Defs.Messasges.Data.Destination;

	internal static class DestinationActions
	{
		/// <summary>
		/// Stores the destination (upsert by name) and syncs it to the API with its local DestinationId.
		/// </summary>
		public static object SaveDestination ( IMessage message, ServiceContext context )
		{
			var info = new DestinationDatabaseHandler ( ).SaveDestination ( JsonConvert.DeserializeObject<DestinationDataInfo> ( message.Data ) );

			JobContentHandler.SaveJobDestinations ( context, context.ComputerInfo.ClientKey, new List<DestinationDataInfo> { info } );

			// Success depends only on the stored record having a positive id; the job sync has
			// already run by this point either way.
			return new DataActionResult
			{
				MessageType = message.MessageType,
				IsSuccess = info.DestinationId > 0
			};
		}

		public static object DeleteDestination ( IMessage message, ServiceContext context )
		{
			dynamic param = JsonConvert.DeserializeObject ( message.Data );

			// Two ids are read because the local record and the job record are deleted by
			// different keys.
			long id = Convert.ToInt64 ( param.DestinationID );
			long jobId = Convert.ToInt64 ( param.JobDestinationId );

			var handler = new DestinationDatabaseHandler ( );
			handler.DeleteDestination ( id );

			JobContentHandler.DeleteJobDestination ( context, jobId );

			return new DataActionResult
			{
				MessageType = message.MessageType,
				IsSuccess = true
			};
		}

		public static object TestDestination ( IMessage message, ServiceContext context )
		{
			var testFtp = JsonConvert.DeserializeObject<TestFtp> ( message.Data );
			// Decryption runs outside the try blocks, so a failure here throws instead of
			// producing a failed result.
			testFtp.Password = CryptographyExt.DecryptString ( testFtp.Password, true );

			var result = new DataActionResult
			{
				MessageType = message.MessageType
			};
			// Success is the default; each catch below sets it to false and stores the exception.
			result.IsSuccess = true;

			try
			{
				var connection = new FtpConnection ( );
				var ftp = connection.CreateFtp ( testFtp.Host, testFtp.Port, testFtp.UserName, testFtp.Password, testFtp.SslMode, testFtp.ConnectionMode );

				// Quick operation test: create a small file, upload, delete
				var tempFileName = Path.Combine ( Path.GetTempPath ( ), "TestFile.bak" );
				var tf = new FileInfo ( tempFileName );
				try
				{
					using ( var sw = tf.CreateText ( ) )
					{
						sw.WriteLine ( "Test at: {0}" , DateTime.UtcNow );
					}

					// The remote file goes into the server's current directory under the bare name
					// and replaces any existing file.
					ftp.UploadFile ( tf.FullName , tf.Name , FtpRemoteExists.Overwrite );
					ftp.DeleteFile ( tf.Name );
				}
				catch ( Exception ex )
				{
					result.IsSuccess = false;
					result.Error = ex;
				}
				finally
				{
					// Errors from disconnecting or deleting the temp file are swallowed so they
					// never change the test outcome.
					if ( connection.IsConnected ( ) )
					{
						try
						{
							connection.Disconnect ( );
						}
						catch ( Exception )
						{
							// ignore disconnect errors during test
						}
					}

					if ( tf.Exists )
					{
						try
						{
							tf.Delete ( );
						}
						catch ( Exception )
						{
							// ignore
						}
					}
				}
			}
			catch ( Exception ex )
			{
				// Catches failures from creating the FTP connection, which the inner handler does
				// not cover.
				result.IsSuccess = false;
				result.Error = ex;
			}

			return result;
		}
	}
}
