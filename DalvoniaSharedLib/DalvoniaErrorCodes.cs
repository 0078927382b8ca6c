using System;

namespace DalvoniaSharedLib
{
	public enum DalvoniaErrorCodes
	{
		// The success codes are one value, 0: the engine tests success as (int)code == 0.
		ERR_OK,
		SUCCESS = ERR_OK,
		Success = ERR_OK,
		BackupManage_SSIDNotAllowed,
		BackupManager_InvalidConnection,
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
		TestConnectionInternalError,
		VERSIONING_LIMIT_REACHED
	}
}
