using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace DalvoniaSharedLib
{
	public enum DalvoniaErrorCodes
	{
		BackupManage_SSIDNotAllowed,
		BackupManager_InvalidConnection,
		ERR_OK,
		ERR_SERVER_PROTOCOL_DECODE_BACKUP_USAGE_FILE_NOT_BACKUPED,
		ErrBackupThreadAccessViolation,
		ErrCompressWithfile,
		Failure,
		FileSettingsNotFound,
		OnlineInternalError,
		OnlineInvalidSessionException,
		OnlineServiceInstanceCreationError,
		SelectedFileNotFoundInVolume,
		SelectedFileUnavailable,
		SUCCESS,
		Success,
		TestConnectionInternalError,
		VERSIONING_LIMIT_REACHED
	}
}
