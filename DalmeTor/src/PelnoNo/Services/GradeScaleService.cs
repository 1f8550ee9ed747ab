/*
 * Wraps a grade-scale repository that stores grade descriptors, their remarks and filter options,
 * and returns every result in an ApiResponseDTO instead of throwing. Each write method validates
 * its input first and returns an Error response at the first rule that fails, so the repository is
 * reached only with input that passed every check. Any exception raised during the call is caught
 * and returned as an Error whose message carries the exception text. A repository result of false
 * becomes "not found" for deletes and a generic failure for updates, while a null descriptor from
 * a lookup becomes "Descriptor not found".
 */
using PelnoNo.DTOs.Admin;
using PelnoNo.Repositories;

namespace PelnoNo.Services
{
    /// <summary>
    /// Service layer for Classification Grading Scales (v7.0)
    /// </summary>
    public class GradeScaleService : IGradeScaleService
    {
        /// <summary>
        /// Every data access in this service goes through this repository; the service itself holds
        /// no other state.
        /// </summary>
        private readonly IGradeScaleRepository _repository;

        public GradeScaleService(IGradeScaleRepository repository)
        {
            _repository = repository;
        }

        #region Grade Descriptors

        public async Task<ApiResponseDTO<List<GradeDescriptorDTO>>> GetDescriptorsAsync(GradeScaleFilterDTO? filter = null)
        {
            try
            {
                // The repository is called without arguments, so every descriptor it returns is
                // passed back.
                var descriptors = await _repository.GetDescriptorsAsync();
                return ApiResponseDTO<List<GradeDescriptorDTO>>.Ok(descriptors);
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<List<GradeDescriptorDTO>>.Error($"Error retrieving descriptors: {ex.Message}");
            }
        }

        public async Task<ApiResponseDTO<GradeDescriptorDTO?>> GetDescriptorByIdAsync(int descriptorId)
        {
            try
            {
                var descriptor = await _repository.GetDescriptorByIdAsync(descriptorId);
                
                // A missing descriptor is reported through the Error response, not as a successful
                // response with a null payload.
                if (descriptor == null)
                {
                    return ApiResponseDTO<GradeDescriptorDTO?>.Error("Descriptor not found");
                }

                return ApiResponseDTO<GradeDescriptorDTO?>.Ok(descriptor);
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<GradeDescriptorDTO?>.Error($"Error retrieving descriptor: {ex.Message}");
            }
        }

        public async Task<ApiResponseDTO<int>> InsertDescriptorAsync(GradeDescriptorDTO descriptor)
        {
            try
            {
                // Checks run in order Grade, DescriptorName, GradeLevel, then the mark range, and
                // only the first failure is reported.
                if (string.IsNullOrWhiteSpace(descriptor.Grade))
                {
                    return ApiResponseDTO<int>.Error("Grade is required");
                }

                if (string.IsNullOrWhiteSpace(descriptor.DescriptorName))
                {
                    return ApiResponseDTO<int>.Error("Descriptor Name is required");
                }

                if (string.IsNullOrWhiteSpace(descriptor.GradeLevel))
                {
                    return ApiResponseDTO<int>.Error("Grade Level is required");
                }

                // The range must be strictly increasing: MinMark 40 with MaxMark 40 is rejected,
                // while 40 and 49 pass.
                if (descriptor.MinMark >= descriptor.MaxMark)
                {
                    return ApiResponseDTO<int>.Error("Minimum mark must be less than maximum mark");
                }

                var newId = await _repository.InsertDescriptorAsync(descriptor);
                // The id produced by the repository is returned as the payload along with a
                // success message.
                return ApiResponseDTO<int>.Ok(newId, "Descriptor created successfully");
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<int>.Error($"Error creating descriptor: {ex.Message}");
            }
        }

        public async Task<ApiResponseDTO<bool>> UpdateDescriptorAsync(GradeDescriptorDTO descriptor)
        {
            try
            {
                // Update differs from insert only by first requiring a positive DescriptorId to
                // identify the row.
                if (descriptor.DescriptorId <= 0)
                {
                    return ApiResponseDTO<bool>.Error("Descriptor ID is required for update");
                }

                if (string.IsNullOrWhiteSpace(descriptor.Grade))
                {
                    return ApiResponseDTO<bool>.Error("Grade is required");
                }

                if (string.IsNullOrWhiteSpace(descriptor.DescriptorName))
                {
                    return ApiResponseDTO<bool>.Error("Descriptor Name is required");
                }

                if (string.IsNullOrWhiteSpace(descriptor.GradeLevel))
                {
                    return ApiResponseDTO<bool>.Error("Grade Level is required");
                }

                if (descriptor.MinMark >= descriptor.MaxMark)
                {
                    return ApiResponseDTO<bool>.Error("Minimum mark must be less than maximum mark");
                }

                var updated = await _repository.UpdateDescriptorAsync(descriptor);
                
                // A false result from the repository is reported as a failed update, whatever its
                // cause.
                if (!updated)
                {
                    return ApiResponseDTO<bool>.Error("Failed to update descriptor");
                }

                return ApiResponseDTO<bool>.Ok(true, "Descriptor updated successfully");
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<bool>.Error($"Error updating descriptor: {ex.Message}");
            }
        }

        public async Task<ApiResponseDTO<bool>> DeleteDescriptorAsync(int descriptorId)
        {
            try
            {
                var deleted = await _repository.DeleteDescriptorAsync(descriptorId);
                // The repository returning false is taken to mean no descriptor had this id.
                return deleted
                    ? ApiResponseDTO<bool>.Ok(true, "Descriptor deleted successfully")
                    : ApiResponseDTO<bool>.Error("Descriptor not found");
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<bool>.Error($"Error deleting descriptor: {ex.Message}");
            }
        }

        #endregion

        #region Grade Remarks

        public async Task<ApiResponseDTO<List<GradeRemarkDTO>>> GetRemarksByDescriptorAsync(int descriptorId)
        {
            try
            {
                // Remarks are read for a single descriptor; the id is passed through without a
                // check here.
                var remarks = await _repository.GetRemarksByDescriptorAsync(descriptorId);
                return ApiResponseDTO<List<GradeRemarkDTO>>.Ok(remarks);
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<List<GradeRemarkDTO>>.Error($"Error retrieving remarks: {ex.Message}");
            }
        }

        public async Task<ApiResponseDTO<int>> InsertRemarkAsync(GradeRemarkDTO remark)
        {
            try
            {
                // Remarks are checked in a different order from descriptors: mark range first,
                // then text, then the owning descriptor id.
                if (remark.MinMark >= remark.MaxMark)
                {
                    return ApiResponseDTO<int>.Error("Minimum mark must be less than maximum mark");
                }

                if (string.IsNullOrWhiteSpace(remark.RemarkText))
                {
                    return ApiResponseDTO<int>.Error("Remark text is required");
                }

                // Only a positive id is required; whether that descriptor exists is left to the
                // repository.
                if (remark.DescriptorId <= 0)
                {
                    return ApiResponseDTO<int>.Error("Descriptor ID is required");
                }

                var newId = await _repository.InsertRemarkAsync(remark);
                return ApiResponseDTO<int>.Ok(newId, "Remark created successfully");
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<int>.Error($"Error creating remark: {ex.Message}");
            }
        }

        public async Task<ApiResponseDTO<bool>> UpdateRemarkAsync(GradeRemarkDTO remark)
        {
            try
            {
                // A RemarkId of zero or below is rejected before any other check, so nothing is
                // written.
                if (remark.RemarkId <= 0)
                {
                    return ApiResponseDTO<bool>.Error("Remark ID is required for update");
                }

                if (remark.MinMark >= remark.MaxMark)
                {
                    return ApiResponseDTO<bool>.Error("Minimum mark must be less than maximum mark");
                }

                if (string.IsNullOrWhiteSpace(remark.RemarkText))
                {
                    return ApiResponseDTO<bool>.Error("Remark text is required");
                }

                if (remark.DescriptorId <= 0)
                {
                    return ApiResponseDTO<bool>.Error("Descriptor ID is required");
                }

                var updated = await _repository.UpdateRemarkAsync(remark);
                
                // A false result from the repository is reported as a failed update, whatever its
                // cause.
                if (!updated)
                {
                    return ApiResponseDTO<bool>.Error("Failed to update remark");
                }

                return ApiResponseDTO<bool>.Ok(true, "Remark updated successfully");
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<bool>.Error($"Error updating remark: {ex.Message}");
            }
        }

        public async Task<ApiResponseDTO<bool>> DeleteRemarkAsync(int remarkId)
        {
            try
            {
                // A false result is reported as "Remark not found", mirroring descriptor deletion.
                var deleted = await _repository.DeleteRemarkAsync(remarkId);
                return deleted
                    ? ApiResponseDTO<bool>.Ok(true, "Remark deleted successfully")
                    : ApiResponseDTO<bool>.Error("Remark not found");
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<bool>.Error($"Error deleting remark: {ex.Message}");
            }
        }

        #endregion

        #region Filter Options

        public async Task<ApiResponseDTO<Dictionary<string, List<string>>>> GetFilterOptionsAsync()
        {
            try
            {
                // The dictionary from the repository is returned as it is, each key mapped to its
                // list of option values.
                var filters = await _repository.GetFilterOptionsAsync();
                return ApiResponseDTO<Dictionary<string, List<string>>>.Ok(filters);
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<Dictionary<string, List<string>>>.Error($"Error retrieving filter options: {ex.Message}");
            }
        }

        #endregion
    }
}
