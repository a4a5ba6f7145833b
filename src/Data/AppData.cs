using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Data.Json;
using Systems;
using Systems.Networking;
using UnityEngine;
using UserInterface;

namespace Data
{
    // Catalogues shared by all accounts: aircraft makes and models, obstacle types.
    public static class AppData
    {
        public static List<AircraftMake> aircraftMakes = new List<AircraftMake>();
        public static List<AircraftModel> aircraftModels = new List<AircraftModel>();
        public static List<ObstacleType> obstacleTypes = new List<ObstacleType>();

        public static AircraftModel GetAircraftModel(uint id)
        {
            return aircraftModels.Find(m => m.id == id);
        }

        public static AircraftMake GetAircraftMake(uint id)
        {
            return aircraftMakes.Find(m => m.id == id);
        }

        public static ObstacleType GetObstacleType(uint id)
        {
            return obstacleTypes.Find(t => t.id == id);
        }

        // Loads the catalogues from the web API.
        public static void Initialize(MonoBehaviour host, Action onCompleteCB)
        {
            host.StartCoroutine(FetchAppData(onCompleteCB));
        }

        private static IEnumerator FetchAppData(Action onCompleteCB)
        {
            var request = new TeldelixWebRequest<AppDataResponse>(WebConfig.webHostAPI + "getAppData.php", new JsonRequest());
            yield return request.SendWebRequest();
            if (request.isError)
            {
                request.LogOut();
                yield break;
            }
            if (request.response.error.err_numb != 1)
            {
                request.ShowError();
                yield break;
            }
            aircraftMakes = request.response.makes.ToList();
            aircraftModels = request.response.models.ToList();
            obstacleTypes = request.response.obstacleTypes.ToList();
            onCompleteCB?.Invoke();
        }

        // Starts downloading the obstacle types' images.
        public static ImageDownloader DownloadObstacleImages(Action onCompleteCB)
        {
            var requests = obstacleTypes.Where(t => !string.IsNullOrEmpty(t.imageURL))
                .Select(t => new ImageDownloader.Request(t.imageURL, texture => t.texture = texture));
            return Download(requests.ToArray(), onCompleteCB);
        }

        // Starts downloading the images of these aircraft's models.
        public static ImageDownloader DownloadPlaneImages(UserAircraft[] userAircraft, Action onCompleteCB)
        {
            return Download(GetPlaneImageRequests(userAircraft).ToArray(), onCompleteCB);
        }

        // One request for each model of these aircraft whose image is not loaded yet.
        public static List<ImageDownloader.Request> GetPlaneImageRequests(UserAircraft[] userAircraft)
        {
            return userAircraft.Select(a => a.aircraftModel).Where(m => m != null && m.texture == null && !string.IsNullOrEmpty(m.imageURL)).Distinct()
                .Select(m => new ImageDownloader.Request(m.imageURL, texture => m.texture = texture)).ToList();
        }

        private static ImageDownloader Download(ImageDownloader.Request[] requests, Action onCompleteCB)
        {
            var downloader = new ImageDownloader(requests, CoroutineBehaviour.instance, _ => onCompleteCB?.Invoke());
            downloader.DownloadImages();
            return downloader;
        }
    }
}
